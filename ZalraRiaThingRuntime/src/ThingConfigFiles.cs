/*
 * Serves remote requests to browse and edit BepInEx config files under the config directory. Run
 * checks authorization and clears backup tracking when the session generation changes. It sends
 * yaml verbs elsewhere, discovers allowed files, then answers list, entries and list-get reads
 * itself or passes writes to Write. Clients see hashed ids instead of paths, and a per-entry
 * version hash lets stale edits be rejected. Write re-checks freshness through Current around the
 * backup and the write, backs each file up once per generation, and confirms the save by
 * re-reading the file. The static generation and backedUp fields are shared across requests.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.ConfigEditing.Editors;
using ZalraRia.Thing;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.RemoteConfig;
using ZalraRia.Thing.Runtime.ConfigEditing;
using System;
using System.Reflection;
using System.Linq;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using ZalraRia.Thing.UI;
namespace ZalraRia.Thing.Runtime
{
    internal static class ThingConfigFiles
    {
        static bool Windows => Path.DirectorySeparatorChar == '\\';
        static StringComparison Comparison => Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        /// <summary>
        /// On Windows the full path is upper-cased, so two spellings that differ only in case give
        /// one key; the result keys the discovery dictionary, the backup set and file ids.
        /// </summary>
        static string Canonical(string path) =>
            Windows ? Path.GetFullPath(path).ToUpperInvariant() : Path.GetFullPath(path);
        /// <summary>
        /// Ids are hashes of strict UTF-8 bytes, so clients address files and entries without ever
        /// receiving paths.
        /// </summary>
        internal static string Id(string value) => FileVersion.Hash(utf8.GetBytes(value));
        /// <summary>
        /// The NUL separator keeps section "a" with key "bc" apart from section "ab" with key "c".
        /// </summary>
        static string EntryId(ConfigEntryBase entry) => Id(entry.Definition.Section + "\0" + entry.Definition.Key);
        internal static bool Authorized(Actor admin, bool local)
        {
            // Every readiness gate applies to local callers too; only after these pass does a
            // local caller skip the admin and peer checks.
            if (!Plugin.Ready || !Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Session.AuthorityReady
                || !ThingServer.CurrentAuthority || !ThingModules.ProductActive(out _) || Plugin.Settings == null) return false;
            if (local) return true;
            var network = ZNet.instance;
            // A remote actor needs SettingsAccess approval, using the admin flag and both editing
            // settings, and also a ready, connected peer whose socket host name equals admin.Id.
            return SettingsAccess.CanConfigure(false, network != null && network.IsAdmin(admin.Id),
                   Plugin.Settings.AllowAdminSettingsEditing, Plugin.Settings.Get(ThingSettings.Remote.Editing))
                && network != null && network.GetPeers().Any(peer => peer != null && peer.IsReady()
                    && peer.m_rpc?.IsConnected() == true && peer.m_socket?.GetHostName() == admin.Id);
        }
        /// <summary>
        /// The policy is rebuilt on each check, so changes to scope or allow list apply to the next
        /// request; registered data files outside the config directory are dropped because Relative
        /// returns null for them.
        /// </summary>
        static FilePolicy Policy() => new(Plugin.Settings.Get(ThingSettings.Remote.Scope),
            Plugin.Settings.Get(ThingSettings.Remote.AllowList),
            CyribexDataFiles.Registered.Select(f => Relative(f.Path)).Where(p => p != null), !Windows);
        internal static string Relative(string path)
        {
            // The root gets exactly one trailing separator so a sibling such as "config2" cannot
            // pass the prefix test. For example, with root ".../BepInEx/config/", the path
            // ".../BepInEx/config/sub/a.cfg" yields "sub/a.cfg", and anything outside the root
            // yields null.
            string root = Path.GetFullPath(Paths.ConfigPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, Comparison) ? full[root.Length..].Replace(Path.DirectorySeparatorChar, '/') : null;
        }
        internal static bool Allowed(string path)
        {
            string relative = Relative(path);
            if (relative == null || !File.Exists(path)) return false;
            var info = new FileInfo(path);
            // The reparse flag collects the file and every ancestor up to the config root, so a
            // link anywhere along the path reaches RemoteFiles.Check together with the file size.
            bool reparse = (info.Attributes & FileAttributes.ReparsePoint) != 0;
            for (var directory = info.Directory; directory != null; directory = directory.Parent)
            {
                reparse |= (directory.Attributes & FileAttributes.ReparsePoint) != 0;
                // Canonical comparison stops the walk at the config root even when its case or
                // separators differ.
                if (Canonical(directory.FullName) == Canonical(Paths.ConfigPath)) break;
            }
            return RemoteFiles.Check(new FileRequest(relative, info.Length, reparse), Policy()) == FileVerdict.Allowed;
        }

        /// <summary>
        /// File stays null when no ConfigFile was found for the path or more than one distinct one
        /// was; such items list as read-only and refuse entry requests.
        /// </summary>
        sealed class FileItem
        {
            internal ConfigFile File;
            internal string Path = "";
            internal string Relative = "";
            internal string Id = "";
        }
        /// <summary>
        /// Sources are each plugin's own Config, ConfigFile fields across its class hierarchy,
        /// top-level .cfg files and registered data files. The Take caps bound the work on large
        /// installs.
        /// </summary>
        static FileItem[] Discover()
        {
            var files = new Dictionary<string, FileItem>(Windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            var ambiguous = new HashSet<string>(files.Comparer);
            foreach (var info in Chainloader.PluginInfos.Values.Take(4096).ToArray())
            {
                var plugin = info.Instance;
                if (plugin == null) continue;
                Add(plugin.Config.ConfigFilePath, plugin.Config);
                // DeclaredOnly on each level of the base-class walk lets private fields of base
                // classes be read without duplicates.
                for (Type type = plugin.GetType(); type != null && type != typeof(object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Take(4096))
                    {
                        if (!typeof(ConfigFile).IsAssignableFrom(field.FieldType)) continue;
                        // A field whose read throws is skipped so one faulty plugin cannot stop
                        // discovery.
                        try { if (field.GetValue(field.IsStatic ? null : plugin) is ConfigFile file) Add(file.ConfigFilePath, file); }
                        catch { }
                    }
            }
            foreach (var path in Directory.EnumerateFiles(Paths.ConfigPath, "*.cfg", SearchOption.TopDirectoryOnly).Take(10000)) Add(path);
            foreach (var file in CyribexDataFiles.Registered.Take(10000)) Add(file.Path);
            // A path bound to two different ConfigFile objects has no single handle to write
            // through, so it becomes read-only.
            foreach (var path in ambiguous) files[path].File = null;
            // Keep the pager handler's discovered numbering stable between page requests.
            return files.Values.OrderBy(f => f.Relative, StringComparer.Ordinal).Take(10000).ToArray();
            // Paths that fail Allowed or throw are dropped silently. The first handle for a path
            // is kept, the same handle seen again is ignored, and a different one marks the path
            // ambiguous.
            void Add(string path, ConfigFile handle = null)
            {
                try
                {
                    if (!Allowed(path)) return;
                    string canonical = Canonical(path);
                    if (!files.TryGetValue(canonical, out var item)) files[canonical] = item = new() { Path = Path.GetFullPath(path), Relative = Relative(path), Id = Id(canonical) };
                    if (handle == null) return;
                    if (item.File != null && item.File != handle) ambiguous.Add(canonical); else item.File = handle;
                }
                catch { }
            }
        }
        static bool Sensitive(ConfigEntryBase entry)
        {
            // Non-alphanumerics are stripped and letters lowered before matching, so a section and
            // key spelling "API_Key" or "Private Key" become "apikey" or "privatekey" and are
            // hidden.
            string text = new string((entry.Definition.Section + entry.Definition.Key).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            return new[] { "password", "passwd", "token", "secret", "apikey", "credential", "privatekey" }.Any(text.Contains);
        }
        /// <summary>
        /// Managed entries must be Visible, unmanaged ones must not be hidden by
        /// ThingExternalConfig, and Browsable false hides either kind. Ordinal sorting by section
        /// then key keeps paged listings stable.
        /// </summary>
        static ConfigEntryBase[] Entries(FileItem item) => item.File == null ? System.Array.Empty<ConfigEntryBase>() : item.File.Select(p => p.Value)
            .Where(e => !Sensitive(e) && (!CyribexConfig.TryGetMetadata(e, out var meta) || meta.Visibility == ConfigVisibility.Visible)
                && (ConfigEditing.NativeTags.Read(e.Description.Tags).Attributes.Browsable is not false)
                && (CyribexConfig.TryGetMetadata(e, out _) || !ThingExternalConfig.Inspect(e).Hidden))
            .OrderBy(e => e.Definition.Section, StringComparer.Ordinal).ThenBy(e => e.Definition.Key, StringComparer.Ordinal).Take(10000).ToArray();
        /// <summary>
        /// The hash covers the file bytes, the session generation, the entry id, the live value and
        /// either the managed decision with its safe value or the external stamp. A change to any
        /// of these makes a client's held version stale.
        /// </summary>
        static string Version(FileItem item, ConfigEntryBase entry)
        {
            using var hash = new MemoryStream();
            byte[] file = ThingMessages.ReadBounded(item.Path);
            hash.Write(file, 0, file.Length);
            using (var writer = new BinaryWriter(hash, utf8, true))
            {
                writer.Write(Cyribex.Crucible.Plugin.Session.Generation);
                writer.Write(EntryId(entry));
                writer.Write(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
                writer.Write(CyribexConfig.TryGetMetadata(entry, out var meta)
                    ? meta.Decision + "\n" + TomlTypeConverter.ConvertToString(meta.SafeValue, entry.SettingType)
                    : "unmanaged\n" + ThingExternalConfig.Inspect(entry).Stamp);
            }
            return FileVersion.Hash(hash.ToArray());
        }
        static bool Editable(NativeEntry native, out ConfigEntryMetadata metadata)
        {
            var entry = native.Entry;
            // Entries the settings policy governs are never editable here, and metadata is cleared
            // so callers do not treat them as managed.
            if (Plugin.Settings?.IsSettingsPolicy(entry) == true) { metadata = null; return false; }
            bool managed = CyribexConfig.TryGetMetadata(entry, out metadata);
            if (Sensitive(entry) || native.Attributes.Browsable == false || native.Attributes.ReadOnly == true || native.Attributes.CharterReadOnly
                || native.Attributes.GenericReadOnly || !native.Shape.HasConverter || native.Attributes.HasCodecDelegates) return false;
            // Managed entries also need a visible, allowed decision; unmanaged ones defer to
            // ThingExternalConfig.
            if (managed) return metadata.Visibility == ConfigVisibility.Visible && metadata.Decision.Allowed;
            var external = ThingExternalConfig.Inspect(entry);
            return external.Allowed && !external.Hidden;
        }

        internal static IReadOnlyList<string> Run(ConfigEditRequest request, Actor admin, bool local, string connection = "")
        {
            if (!Authorized(admin, local)) return Reply("config_unavailable");
            // A new session generation empties backedUp, so the first write in the new session
            // makes a fresh backup.
            if (generation != Cyribex.Crucible.Plugin.Session.Generation) { generation = Cyribex.Crucible.Plugin.Session.Generation; backedUp.Clear(); }
            try
            {
            if (request.Verb.StartsWith("yaml-", System.StringComparison.Ordinal))
                return ThingYamlFiles.Run(request, admin, local, connection);
            // External inspection state is restarted before discovery and entry filtering read it.
            ThingExternalConfig.BeginRequest();
            var files = Discover();
            if (request.Verb == "list")
            {
                ThingServer.Audit(admin, ThingAction.RemoteConfigRead, default, AuditOutcome.Done, "allowed config file list");
                return ThingUiPage.Encode("config_files", request.Offset, files.Select(f => new ThingUiRow(
                        ThingYamlFiles.Registered(f.Path) != null ? "yaml" : f.File == null ? "readonly" : "bound",
                        f.Id,
                        f.Relative,
                        ThingText.Text(ThingYamlFiles.Registered(f.Path) != null ? "config_yaml" : f.File == null ? "config_unbound" : "config_bound"))), "");
            }
            // An unknown id gives null and so the same config_unbound reply as a file without a
            // single handle.
            var item = files.SingleOrDefault(f => f.Id == request.File);
            if (item?.File == null) return Reply("config_unbound");
            ConfigEntryBase[] entries = Entries(item);
            if (request.Verb == "entries")
                { ThingServer.Audit(admin, ThingAction.RemoteConfigRead, default, AuditOutcome.Done, "config entries " + item.Relative); return ThingUiPage.Encode("config_entries", request.Offset, entries.Select(e => new ThingUiRow("entry", EntryId(e), e.Definition.Section + "." + e.Definition.Key, e.SettingType.Name)), ""); }
            // Lookup runs over the filtered list, so sensitive or hidden entries cannot be reached
            // by a guessed id.
            var entry = entries.SingleOrDefault(e => EntryId(e) == request.Entry);
            if (entry == null) return Reply("config_unavailable");
            var native = new NativeEntry(entry);
            bool editable = Editable(native, out var metadata);
            if (request.Verb == "list-get")
            {
                ThingServer.Audit(admin, ThingAction.RemoteConfigRead, default, AuditOutcome.Done, "typed list read " + item.Relative + " " + entry.Definition);
                return ThingConfigLists.Read(item.Id, EntryId(entry), Version(item, entry), native, editable);
            }
            // The list is serialized into the request's plain value after editability and version
            // checks, and the rewritten request continues to the write check below.
            if (request.Verb == "list-set")
            {
                if (!editable) return Reply("config_readonly");
                if (Version(item, entry) != request.Version) return Reply("config_stale");
                try { request = request.WithValue(ThingConfigLists.Serialize(native, request.ListValues)); }
                catch { return Reply("config_invalid"); }
            }
            // Editability is not checked here because Write checks it again itself.
            if (request.Writes) return Write(request, item, native, admin, local);
            ThingServer.Audit(admin, ThingAction.RemoteConfigRead, default, AuditOutcome.Done, "config entry " + item.Relative + " " + entry.Definition);
            // Current and Default use the TOML converter when the shape has one; Effective shows
            // the managed safe value when the managed decision supplied the value.
            return new ConfigEntryDocument
            {
                File = item.Id,
                Entry = EntryId(entry),
                Version = Version(item, entry),
                Section = entry.Definition.Section,
                Key = entry.Definition.Key,
                Description = entry.Description.Description,
                Current = native.Shape.HasConverter ? native.RawSerialized() : entry.BoxedValue?.ToString() ?? "",
                Default = native.Shape.HasConverter ? TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType) : entry.DefaultValue?.ToString() ?? "",
                Effective = CyribexConfig.TryGetMetadata(entry, out var m) && m.Decision.Source == ConfigValueSource.Managed
                    ? TomlTypeConverter.ConvertToString(m.SafeValue, entry.SettingType) : native.Shape.HasConverter ? native.RawSerialized() : entry.BoxedValue?.ToString() ?? "",
                Editable = editable,
                Reason = editable ? "" : ThingText.Text("config_readonly"),
                Shape = native.Shape,
                Attributes = native.Attributes
            }.Encode();
            }
            catch { return Reply("config_unavailable"); }
        }

        /// <summary>
        /// While registered, it records the first exception logged at error level on its
        /// constructing thread, so errors raised during the write are noticed even when logged
        /// rather than thrown. Dispose unregisters it.
        /// </summary>
        sealed class HandlerErrors : ILogListener
        {
            internal Exception Error { get; private set; }
            readonly int thread = Thread.CurrentThread.ManagedThreadId;
            internal HandlerErrors() => Logger.Listeners.Add(this);
            public void LogEvent(object sender, LogEventArgs args)
            {
                if (Thread.CurrentThread.ManagedThreadId != thread || (args.Level & LogLevel.Error) == 0) return;
                if (args.Data is Exception error && Error == null) Error = error;
            }
            public void Dispose() => Logger.Listeners.Remove(this);
        }
        static IReadOnlyList<string> Write(ConfigEditRequest request, FileItem file, NativeEntry native, Actor admin, bool local)
        {
            if (!Editable(native, out var metadata)) return Reply("config_readonly");
            var entry = native.Entry;
            // Authorization and version are checked again because state may have changed since
            // Run.
            if (!Authorized(admin, local) || Version(file, entry) != request.Version) return Reply("config_stale");
            var parsed = native.Parse(request.Value);
            // If the parser rejects "0" for a flags enum, the zero value is used when the
            // acceptable values allow it, so every flag can be cleared.
            if (!parsed.Valid && native.Shape.Kind == SettingKind.Enum && native.Shape.IsFlags && request.Value == "0")
            {
                var none = System.Enum.ToObject(entry.SettingType, 0);
                if (entry.Description.AcceptableValues == null || entry.Description.AcceptableValues.IsValid(none))
                    parsed = new(none, TomlTypeConverter.ConvertToString(none, entry.SettingType), false, null);
            }
            // Serialized values over 4096 UTF-8 bytes are refused before any file is touched.
            if (!parsed.Valid || utf8.GetByteCount(parsed.Serialized) > 4096)
                return Reply("config_invalid");
            // Once started is set the file may already be changed, so later failures report
            // config_unknown rather than config_failed or config_stale.
            bool started = false;
            string result = "config_failed";
            try
            {
                if (!Current()) return Reply("config_stale");
                IConversionTarget target = CyribexConversion.Target(file.File);
                // The owner delegate checks freshness before and after the backup. The copy
                // refuses to overwrite an existing backup, and only after the backup does it mark
                // the write as started.
                System.Action owner = delegate
                {
                    if (!Current()) throw new InvalidOperationException("StaleRemoteConfig");
                    string canonical = Canonical(file.Path);
                    if (!backedUp.Contains(canonical)) { File.Copy(file.Path, Backups.Name(file.Path, System.DateTime.UtcNow), false); backedUp.Add(canonical); }
                    if (!Current()) throw new InvalidOperationException("StaleRemoteConfig");
                    started = true;
                    using var handler = new HandlerErrors();
                    target.WriteAtomic(new Dictionary<string, object> { [entry.Definition.Section + "." + entry.Definition.Key] = parsed.Value });
                    // An error logged during WriteAtomic is turned into an exception so the
                    // outcome becomes config_unknown.
                    if (handler.Error != null) throw new InvalidOperationException("OwnerHandlerFailed", handler.Error);
                };
                // Metadata writes must use the owner's staging API.
                bool applied = metadata != null ? CyribexConfig.AmendBatch(metadata.ProductId, new[] { entry }, owner, entry.Definition.Key).Applied
                    : ThingExternalConfig.Apply(entry, owner, Current);
                if (applied)
                {
                    // The save counts only if the in-memory value equals the parsed value and a
                    // fresh ConfigFile bound through reflection reads the same value from disk.
                    // SaveOnConfigSet false keeps that check from writing.
                    string visible = native.RawSerialized();
                    var configFile = new ConfigFile(file.Path, false) { SaveOnConfigSet = false };
                    var bound = (ConfigEntryBase)typeof(ConfigFile).GetMethods()
                        .Single(m => m.Name == "Bind" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(ConfigDefinition))
                        .MakeGenericMethod(entry.SettingType).Invoke(configFile, new object[] { entry.Definition, entry.DefaultValue, entry.Description });
                    result = visible == parsed.Serialized && TomlTypeConverter.ConvertToString(bound.BoxedValue, entry.SettingType) == visible
                        ? "config_saved" : "config_unknown";
                    // Old backups are pruned only after a confirmed save, and a failed deletion is
                    // ignored.
                    if (result == "config_saved")
                        foreach (string old in Backups.ToDelete(file.Path, Directory.EnumerateFiles(Path.GetDirectoryName(file.Path), Path.GetFileName(file.Path) + ".*.bak"), Plugin.Settings.Get(ThingSettings.Remote.BackupCount)))
                        { try { File.Delete(old); } catch { } }
                }
                else result = started ? "config_unknown" : "config_failed";
            }
            catch (InvalidOperationException ex) when (ex.Message == "StaleRemoteConfig" && !started) { result = "config_stale"; }
            catch { result = started ? "config_unknown" : "config_failed"; }
            // Every write attempt is audited with its outcome, whatever the result.
            ThingServer.Audit(admin, ThingAction.RemoteConfigWrite, default, result == "config_saved" ? AuditOutcome.Done : AuditOutcome.Failed,
                file.Relative + " " + entry.Definition + ": " + result);
            if (result != "config_saved") return Reply(result);
            // The save has already happened, so a failure to build the echo reports
            // config_unknown.
            try { return ConfigWire.WriteEcho(Version(file, entry), native.RawSerialized()); }
            catch { return Reply("config_unknown"); }
            // Freshness requires authorization, the same generation, an allowed and editable
            // entry, the same ConfigFile handle after rediscovery, the same entry object and an
            // unchanged version. Unmanaged entries restart external inspection first.
            bool Current()
            {
                if (metadata == null) ThingExternalConfig.BeginRequest();
                if (!Authorized(admin, local) || generation != Cyribex.Crucible.Plugin.Session.Generation || !Allowed(file.Path) || !Editable(native, out _)) return false;
                return Discover().SingleOrDefault(f => f.Id == file.Id) is FileItem now && now.File == file.File
                    && now.File[entry.Definition] == entry && Version(file, entry) == request.Version;
            }
        }
        static IReadOnlyList<string> Reply(string key) => new[] { ThingText.Text(key) };
        /// <summary>
        /// Clears backup tracking, the stored generation and external config state.
        /// </summary>
        internal static void Reset() { backedUp.Clear(); generation = -1; ThingExternalConfig.Reset(); }
        /// <summary>
        /// The session generation that backedUp belongs to.
        /// </summary>
        static long generation = -1;
        /// <summary>
        /// Canonical paths already backed up this generation, so each file is copied at most once
        /// per session. Ordinal comparison suffices because the keys are already canonical.
        /// </summary>
        static readonly HashSet<string> backedUp = new(StringComparer.Ordinal);
        /// <summary>
        /// Strict UTF-8 without a byte order mark; invalid input throws instead of being silently
        /// replaced.
        /// </summary>
        static readonly UTF8Encoding utf8 = new(false, true);
    }
}
