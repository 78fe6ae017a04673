/*
 * Runs token-keyed sessions for editing registered YAML data files, locally or from a connected
 * peer. Open snapshots a file and returns a header; yaml-read streams chunks of that snapshot;
 * yaml-begin and yaml-put build an upload; yaml-commit passes to Apply, which validates, backs up
 * once per path, writes through the registration and verifies the result on disk. Each step
 * rechecks the session at rising strictness: Live (expiry, session generation, network and
 * connection identity), Bound (adds registration and allowlist), and Current (adds an unchanged
 * disk hash and content). All snapshots and uploads together are capped by Budget, and Tick drops
 * expired sessions and clears everything when the session generation changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.RemoteConfig;

namespace ZalraRia.Thing.Runtime;

/// <summary>Authoritative staging for exact registered YAML files.</summary>
internal static class ThingYamlFiles
{
    /// <summary>
    /// A monotonic clock, so Expires is unaffected by wall-clock changes.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, Document>
        documents = new Dictionary<string, Document>(StringComparer.Ordinal);
    /// <summary>
    /// Full target paths already backed up since the last Reset, so each file gets at most one
    /// backup per generation.
    /// </summary>
    private static readonly HashSet<string>
        backups = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// -1 never equals a real generation, so the first Tick always resets.
    /// </summary>
    private static long generation = -1;
    private const int Budget = 4 * 1024 * 1024;
    /// <summary>
    /// Example: two sessions with 1 MiB snapshots and one 1 MiB upload reserve 3 MiB of the 4 MiB
    /// Budget.
    /// </summary>
    private static int Reserved => documents.Values.Sum(d =>
        d.Original.Length + (d.Upload?.Length ?? 0));

    /// <summary>
    /// Returns the registration whose path equals the full path, compared case-insensitively where
    /// the separator is a backslash, and only for .yml or .yaml files; SingleOrDefault throws if
    /// two registrations match.
    /// </summary>
    internal static DataFileRegistration
        Registered(string path)
    {
        string full = Path.GetFullPath(path);
        var comparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!full.EndsWith(".yml", comparison) &&
            !full.EndsWith(".yaml", comparison)) return null;
        return CyribexDataFiles.Registered.SingleOrDefault(f =>
            string.Equals(f.Path, full, comparison));
    }

    /// <summary>
    /// Resolves the connection string to a ready, connected peer with that uid whose socket host
    /// name equals the admin id; returns null on a parse failure or no match.
    /// </summary>
    private static ZNetPeer Peer(Actor admin,
        string connection)
    {
        if (!long.TryParse(connection,
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out long uid))
            return null;
        var net = ZNet.instance;
        if (net == null) return null;
        return net.GetPeers().SingleOrDefault(p =>
            p != null && p.m_uid == uid && p.IsReady() &&
            (p.m_rpc?.IsConnected() ?? false) &&
            p.m_socket?.GetHostName() == admin.Id);
    }

    /// <summary>
    /// A reconnect invalidates a remote session: the peer found now must be the same object with
    /// the same RPC and socket captured at open. Local sessions skip that part.
    /// </summary>
    private static bool Live(Document d) =>
        d.Expires > clock.Elapsed.TotalSeconds &&
        d.Generation == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation &&
        ReferenceEquals(d.Net, ZNet.instance) &&
        ThingConfigFiles.Authorized(d.Admin, d.Local) &&
        (d.Local || (ReferenceEquals(Peer(d.Admin,
            d.Connection), d.Peer) &&
            d.Peer != null &&
            ReferenceEquals(d.Peer.m_rpc, d.Rpc) &&
            ReferenceEquals(d.Peer.m_socket,
                d.Socket)));

    private static bool Bound(Document d) =>
        Live(d) &&
        ThingConfigFiles.Allowed(d.Owner.Path) &&
        ReferenceEquals(Registered(d.Owner.Path),
            d.Owner);

    /// <summary>
    /// Bound is checked a second time at the end, because the file reads in between take time and
    /// touch disk.
    /// </summary>
    private static bool Current(Document d) =>
        Bound(d) &&
        FileVersion.Matches(d.DiskHash,
            ThingMessages.ReadBounded(d.Owner
                .Path)) &&
        string.Equals(d.Owner.Read(),
            YamlTransfer.Text(d.Original),
            StringComparison.Ordinal) &&
        Bound(d);

    internal static void Tick()
    {
        if (!ZalraRia.Cyribex.Crucible.Plugin.IsReady || generation !=
            ZalraRia.Cyribex.Crucible.Plugin.Session.Generation)
        {
            Reset();
            generation = ZalraRia.Cyribex.Crucible.Plugin.IsReady
                ? ZalraRia.Cyribex.Crucible.Plugin.Session.Generation
                : -1;
        }

        if (documents.Count == 0) return;
        // Iterates a copy, so removing entries does not break enumeration.
        foreach (var item in documents.ToArray())
            if (!Live(item.Value))
                documents.Remove(item.Key);
    }

    internal static void Reset()
    {
        documents.Clear();
        backups.Clear();
        generation = -1;
    }

    private static IReadOnlyList<string> Reply(string key) =>
        new[]{ThingText.Text(key)};

    internal static
        IReadOnlyList<string> Run(
            ConfigEditRequest request,
            Actor admin, bool local,
            string connection)
    {
        // Pruning first means an expired token fails below as config_stale.
        Tick();
        if (!ThingConfigFiles.Authorized(admin,
                local) ||
            (!local && Peer(admin,
                connection) == null))
            return Reply(
                "config_unavailable");
        try
        {
            if (request.Verb == "yaml-open")
                return Open(request.File,
                    admin, local,
                    connection);
            // A token only works for the same admin, locality and connection string that opened
            // it.
            if (!documents.TryGetValue(
                    request.Token,
                    out Document d) ||
                d.Admin.Id != admin.Id ||
                d.Local != local ||
                d.Connection != connection ||
                !Live(d))
                return Reply("config_stale");
            // Cancel needs only a live session, not an unchanged file.
            if (request.Verb == "yaml-cancel")
            {
                documents.Remove(d.Token);
                return new[]
                {
                    "THING_YAML_CANCELED"
                };
            }

            // A file changed on disk since open ends the session.
            if (!Current(d))
            {
                documents.Remove(d.Token);
                return Reply("config_stale");
            }

            // Each accepted request extends the session by 60 seconds.
            d.Expires = clock.Elapsed.TotalSeconds +
                60;
            switch (request.Verb)
            {
                case "yaml-read":
                    // An offset equal to the length is allowed and returns an empty chunk; for a
                    // 10-byte snapshot, offset 10 gives no bytes and offset 11 is invalid.
                    if (request.Offset >
                        d.Original.Length)
                        return Reply(
                            "config_invalid");
                    return YamlTransfer.Chunk(
                        d.Token,
                        request.Offset,
                        d.Original.Skip(
                                request.Offset)
                            .Take(YamlTransfer.ChunkBytes)
                            .ToArray());
                case "yaml-begin":
                    // Only one upload per session, and its declared total counts against Budget:
                    // with 3.5 MiB reserved, a 1 MiB upload is refused.
                    if (d.Upload != null ||
                        Reserved +
                        request.Total >
                        Budget)
                        return Reply(
                            "config_invalid");
                    d.Upload =
                        new YamlUpload(
                            request.Total,
                            request.Version);
                    return new[]
                    {
                        "THING_YAML_READY"
                    };
                case "yaml-put":
                    // Any bad append discards the whole session rather than only the upload.
                    if (d.Upload == null ||
                        !d.Upload.Append(
                            request.Offset,
                            request.Bytes))
                    {
                        documents.Remove(
                            d.Token);
                        return Reply(
                            "config_invalid");
                    }

                    return new[]
                    {
                        "THING_YAML_RECEIVED" +
                        "\t" +
                        d.Upload.Received
                            .ToString(CultureInfo
                                .InvariantCulture)
                    };
                case "yaml-commit":
                    return Apply(d);
                default:
                    return Reply("config_invalid");
            }
        }
        catch
        {
            // Any exception ends the session for this token.
            documents.Remove(request.Token);
            return Reply("config_failed");
        }
    }

    private static IReadOnlyList<string>
        Open(string fileId, Actor admin,
            bool local, string connection)
    {
        // Matches the client's file id against ThingConfigFiles.Id of each registered full path,
        // uppercased where separators are backslashes; SingleOrDefault throws on duplicates.
        DataFileRegistration owner = CyribexDataFiles.Registered.SingleOrDefault(f =>
            ThingConfigFiles.Id(Path.DirectorySeparatorChar == '\\'
                ? Path.GetFullPath(f.Path).ToUpperInvariant()
                : Path.GetFullPath(f.Path)) == fileId);
        if (owner == null ||
            !ReferenceEquals(Registered(owner.Path), owner) ||
            !ThingConfigFiles.Allowed(owner.Path))
            return Reply("config_unbound");
        // Opening replaces any earlier sessions of this admin with the same locality, whatever
        // their connection.
        foreach (Document old in documents.Values.Where(d =>
             d.Admin.Id == admin.Id &&
             d.Local == local).ToArray())
            documents.Remove(old.Token);
        // Both reads are kept: the raw bytes for the disk hash and the registration's text for the
        // snapshot.
        byte[] raw = ThingMessages.ReadBounded(owner.Path);
        string text = owner.Read();
        // Checks the character count and the UTF-8 byte count against MaxBytes, and caps open
        // sessions at 32.
        if (text.Length > YamlTransfer.MaxBytes ||
            Encoding.UTF8.GetByteCount(text) > YamlTransfer.MaxBytes ||
            documents.Count >= 32)
            return Reply("config_invalid");
        byte[] bytes = YamlTransfer.Bytes(text);
        if (bytes.Length > YamlTransfer.MaxBytes ||
            Reserved + bytes.Length > Budget)
            return Reply(
                "config_invalid");
        // Local sessions leave the peer, RPC and socket fields null.
        ZNetPeer peer = local ? null : Peer(admin, connection);
        var d = new Document
        {
            Token = ThingConfigFiles.Id(
                Guid.NewGuid()
                    .ToString("N")),
            Admin = admin,
            Local = local,
            Connection = connection,
            Generation =
                ZalraRia.Cyribex.Crucible.Plugin.Session.Generation,
            Net = ZNet.instance,
            Peer = peer,
            Rpc = peer?.m_rpc,
            Socket = peer?.m_socket,
            Owner = owner,
            Original = bytes,
            DiskHash =
                FileVersion.Hash(raw),
            Expires = clock.Elapsed.TotalSeconds +
                      60d
        };
        // The version sent to the client combines the disk hash, the snapshot hash, product id,
        // file name and generation.
        d.Version = ThingConfigFiles.Id(
            d.DiskHash + "\n" +
            FileVersion.Hash(bytes) + "\n" +
            owner.ProductId +
            "\n" + owner.Name +
            "\n" +
            d.Generation
                .ToString(CultureInfo
                    .InvariantCulture));
        // The session is stored only if the snapshot still matches disk.
        if (!Current(d))
            return Reply("config_stale");
        documents.Add(d.Token, d);
        ThingServer.Audit(admin,
            ThingAction.RemoteConfigRead, default,
            AuditOutcome.Done,
            "registered YAML read " +
            ThingConfigFiles.Relative(owner
                .Path));
        return YamlTransfer.Header(d.Token,
            d.Version, bytes.Length);
    }

    private static IReadOnlyList<string>
        Apply(Document d)
    {
        // Removed first, so a commit is single-shot whatever the outcome.
        documents.Remove(d.Token);
        if (d.Upload == null ||
            !d.Upload.Take(out string text))
            return Reply("config_invalid");
        bool attempted = false;
        string result =
            "config_failed";
        try
        {
            // Current is rechecked before and after validation and the backup, since each step may
            // take time or touch disk.
            if (!Current(d))
                return Reply("config_stale");
            if (d.Owner.Validate(text)
                    .Count != 0)
                return Reply(
                    "config_invalid");
            if (!Current(d))
                return Reply("config_stale");
            string target = Path.GetFullPath(d.Owner.Path);
            string remoteBackup =
                target + ".thing-remote";
            string backupKey =
                Path.DirectorySeparatorChar == '\\'
                    ? target.ToUpperInvariant()
                    : target;
            // File.Copy with overwrite false throws if that backup name exists; attempted is still
            // false, so the outcome is config_failed.
            if (!backups.Contains(backupKey))
            {
                File.Copy(target,
                    RemoteConfig
                        .Backups.Name(
                            remoteBackup,
                            DateTime
                                .UtcNow),
                    false);
                backups.Add(backupKey);
            }

            if (!Current(d))
                return Reply("config_stale");
            // After this point a failure cannot tell whether the file changed, so it reports
            // config_unknown.
            attempted = true;
            bool done =
                d.Owner.Apply(
                    YamlTransfer
                        .Text(
                            d.Original),
                    text);
            string disk = Bound(d)
                ? d.Owner.Read()
                : null;
            string fileText = Bound(d)
                ? YamlTransfer.Text(
                    ThingMessages
                        .ReadBounded(
                            target))
                : null;
            // A leading byte-order mark is stripped before comparing.
            if (fileText?.StartsWith(
                    "\uFEFF",
                    StringComparison
                        .Ordinal) == true)
                fileText = fileText.Substring(
                    1);
            // Reported as saved only when Apply succeeded and both the registration read and the
            // raw file read equal the uploaded text.
            result = done &&
                    disk == text &&
                    fileText == text
                ? "config_yaml_saved"
                : "config_unknown";
            // Old backups are pruned only after a verified save, keeping the configured
            // BackupCount; delete failures are ignored.
            if (result ==
                "config_yaml_saved")
                foreach (string old in
                         RemoteConfig
                             .Backups
                             .ToDelete(
                                 remoteBackup,
                                 Directory
                                     .EnumerateFiles(
                                         Path
                                             .GetDirectoryName(
                                                 target),
                                         Path.GetFileName(
                                             remoteBackup) +
                                         ".*.bak"),
                                 Plugin
                                     .Settings
                                     .Get<
                                         int>(
                                         ThingSettings
                                             .Remote
                                             .BackupCount)))
                    try
                    {
                        File.Delete(
                            old);
                    }
                    catch
                    {
                    }
        }
        catch
        {
            result = attempted
                ? "config_unknown"
                : "config_failed";
        }

        // Every commit that gets past Take is audited, with Failed for any result other than
        // saved.
        ThingServer.Audit(d.Admin,
            ThingAction.RemoteConfigWrite, default,
            result ==
            "config_yaml_saved"
                ? AuditOutcome.Done
                : AuditOutcome.Failed,
            "registered YAML " +
            ThingConfigFiles.Relative(d.Owner
                .Path) + ": " + result);
        return Reply(result);
    }

    /// <summary>
    /// One open edit session: identities captured at open for Live to compare, the file snapshot
    /// and its disk hash, an optional upload, and an expiry in seconds on clock.
    /// </summary>
    private sealed class Document
    {
        internal Actor Admin;
        internal bool Local;
        internal long Generation;
        internal ZNet Net;
        internal ZNetPeer Peer;
        internal ZRpc Rpc;
        internal object Socket;
        internal DataFileRegistration Owner;
        internal YamlUpload Upload;
        internal double Expires;
        internal string Token = "";
        internal string Version = "";
        internal string DiskHash = "";
        internal string Connection = "";
        internal byte[] Original = Array.Empty<byte>();
    }
}
