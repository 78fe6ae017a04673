/*
 * Lets server admins read and edit the announcements file and the message-of-the-day setting, both
 * through chat requests in Run and through a data-file editor that Attach registers. Every read
 * and write first checks that this instance is the active server authority. Each source carries a
 * version hash of its bytes. An edit must name the version it started from, and the write checks
 * that hash again just before replacing, so a concurrent change comes back as stale instead of
 * being overwritten. Results are audited and turned into translated reply keys, and Tick keeps the
 * registration in step with authority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.RemoteConfig;
using ZalraRia.Thing.UI;

namespace ZalraRia.Thing.Runtime;

internal static class ThingMessages {
  /// <summary>
  /// Snapshot of the announcements file: the raw bytes, the decoded text without a byte order mark,
  /// whether that mark was present, and the hash used as the edit version.
  /// </summary>
  private sealed class Source {
    internal bool Bom;
    internal byte[] Bytes = Array.Empty<byte>();
    internal string Text = "";
    internal string Version = "";
  }
  /// <summary>
  /// Unknown means the target may already have changed, so success can be neither confirmed nor
  /// ruled out; Failed means nothing was replaced.
  /// </summary>
  private enum WriteResult { Done, Stale, Invalid, Failed, Unknown }
  /// <summary>
  /// Emits no byte order mark, so WriteAnnouncements adds one back only when the original had it;
  /// it throws on invalid bytes instead of substituting characters, so a damaged file surfaces as
  /// an error.
  /// </summary>
  private static readonly UTF8Encoding utf8 = new(false, true);
  /// <summary>
  /// Paths already backed up this session; Reset clears it, so the first write after a re-attach
  /// makes a fresh backup.
  /// </summary>
  private static readonly HashSet<string> written = new(StringComparer.Ordinal);
  private static IDisposable? dataFile;
  /// <summary>
  /// Session generation in which Attach last threw, or -1 for none; Tick does not retry until the
  /// generation changes.
  /// </summary>
  private static long failedGeneration = -1;
  private static CyribexLog? log;
  internal static void Initialize(CyribexLog logger) { log = logger; }
  /// <summary>
  /// Called repeatedly: it drops the registration and backup record when authority is lost, and
  /// otherwise attaches at most once per generation.
  /// </summary>
  internal static void Tick() {
    if (!Authority) { if (dataFile is not null || written.Count != 0) Reset(); return; }
    if (dataFile is not null || failedGeneration == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation) return;
    try { Attach(); } catch (Exception e) { failedGeneration = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation; log?.Warning("Announcement file registration failed: " + e.GetType().Name); }
  }
  /// <summary>
  /// All of these must hold at once; if any one fails, Run refuses and every read or write path
  /// throws.
  /// </summary>
  static bool Authority => Plugin.Ready && Plugin.Settings is not null
    && ZNet.instance != null && ZNet.instance.IsServer() && ThingServer.CurrentAuthority
    && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady && ThingModules.ProductActive(out _);
  static void RequireAuthority() {
    if (!Authority) throw new InvalidOperationException("ThingAuthorityUnavailable");
  }
  /// <summary>
  /// Reset comes first, so a repeated Attach never leaves two registrations alive.
  /// </summary>
  internal static void Attach() {
    Reset(); RequireAuthority();
    // Registers a reader, the validator and a compare-and-replace writer; each callback checks
    // authority again because the data-file host calls them later, not during Attach.
    dataFile = CyribexDataFiles.Register(new DataFileRegistration(
      "com.cyribex.thing", "Thing.Announcements.yml", ThingPaths.AnnouncementsFile,
      () => { RequireAuthority(); return ReadAnnouncements().Text; }, Validate, (original, replacement) => {
        // The editor passes the text it started from. Comparing that with a fresh read and then
        // writing against that read's version turns someone else's change into a refusal, and
        // editing must also be switched on in settings.
        RequireAuthority();
        if (!Plugin.Settings!.Get(ThingSettings.Remote.Editing)) return false;
        var source = ReadAnnouncements();
        if (!string.Equals(source.Text, original, StringComparison.Ordinal)) return false;
        var result = WriteAnnouncements(source.Version, replacement);
        // Edits made through this path are audited under a fixed host actor.
        ThingServer.Audit(new Actor("host", "server file editor"), ThingAction.Announcements, default,
          result == WriteResult.Done ? AuditOutcome.Done : AuditOutcome.Failed, "registered file edit: " + result);
        return result == WriteResult.Done;
      }));
  }
  internal static void Reset() {
    dataFile?.Dispose(); dataFile = null; written.Clear(); failedGeneration = -1;
  }
  /// <summary>
  /// localAuthority skips the in-game admin check for requests from the server itself; any other
  /// sender must be a ZNet admin.
  /// </summary>
  internal static IReadOnlyList<string> Run(MessageEditRequest request, Actor admin, bool localAuthority) {
    if (!Authority || (!localAuthority && !ZNet.instance.IsAdmin(admin.Id))) return new[] { ThingText.Text("refused_not_admin") };
    try {
      if (request.Verb == "motd") return Motd(request, admin);
      var source = ReadAnnouncements();
      // A source that already fails validation is neither listed nor edited, so no edit ever
      // builds on an invalid file.
      if (Validate(source.Text).Count != 0) return Reply("message_invalid");
      var file = Announcements.Parse(source.Text);
      if (request.Action == "list") {
        ThingServer.Audit(admin, ThingAction.Announcements, default, AuditOutcome.Done, "announcement list read");
        // Rows carry the zero-based position, the minutes and the text, and the page is tagged
        // with the file version so a later edit can show which content it saw.
        return ThingUiPage.Encode("announcements", request.Index, file.Entries.Select((entry, at) =>
          new ThingUiRow("announce", at.ToString(CultureInfo.InvariantCulture), entry.Minutes.ToString(CultureInfo.InvariantCulture), entry.Text)), source.Version);
      }
      if (request.Action == "get") {
        // An index past the end means the file shrank after the caller listed it.
        if (request.Index >= file.Entries.Count) return Reply("message_stale");
        var entry = file.Entries[request.Index];
        ThingServer.Audit(admin, ThingAction.Announcements, default, AuditOutcome.Done, "announcement read " + request.Index.ToString(CultureInfo.InvariantCulture));
        return new MessageDocument("announce", source.Version, request.Index, entry.Minutes, entry.Text).Encode();
      }
      // Edits need the exact version the caller read; for example, a list at version A followed by
      // another admin's save leaves version B here, and the reply is stale.
      if (!string.Equals(request.Version, source.Version, StringComparison.OrdinalIgnoreCase)) return Reply("message_stale");
      var replacement = MessageEditing.EditAnnouncements(source.Text, request);
      // The caller's version is passed on, so WriteAnnouncements checks it again against its own
      // fresh read.
      var result = WriteAnnouncements(request.Version, replacement);
      ThingServer.Audit(admin, ThingAction.Announcements, default, result == WriteResult.Done ? AuditOutcome.Done : AuditOutcome.Failed,
        request.Action + " announcement " + request.Index.ToString(CultureInfo.InvariantCulture) + ": " + result);
      return Reply(Key(result));
    } catch (FormatException) { return Reply("message_invalid"); }
    catch (ArgumentException) { return Reply("message_invalid"); }
    catch { return Reply("message_failed"); }
  }
  static IReadOnlyList<string> Motd(MessageEditRequest request, Actor admin) {
    var settings = Plugin.Settings!;
    var entry = (BepInEx.Configuration.ConfigEntry<string>)settings.Entry(ThingSettings.Communication.MessageOfTheDay);
    // The version mixes the config file bytes with the bound entry value and the effective
    // setting, so a change to any of the three makes an earlier version stale.
    string MotdVersion() => FileVersion.Hash(ReadBounded(settings.File.ConfigFilePath).Concat(utf8.GetBytes("\n" + entry.Value + "\n" + settings.Get(ThingSettings.Communication.MessageOfTheDay))).ToArray());
    if (request.Action == "get") {
      ThingServer.Audit(admin, ThingAction.MessageOfTheDay, default, AuditOutcome.Done, "message of the day read");
      return new MessageDocument("motd", MotdVersion(), 0, 0, settings.Get(ThingSettings.Communication.MessageOfTheDay)).Encode();
    }
    if (!string.Equals(request.Version, MotdVersion(), StringComparison.OrdinalIgnoreCase)) return Reply("message_stale");
    var desired = request.Action == "clear" ? "" : request.Text;
    var target = CyribexConversion.Target(settings.File);
    bool started = false;
    WriteResult result;
    try {
      // The version is checked both before and after the backup, so a change that lands during the
      // backup is still caught; started marks the point after which the file may have been
      // written.
      var transaction = CyribexConfig.AmendBatch("com.cyribex.thing", new ConfigEntryBase[] { entry }, () => {
          if (!string.Equals(request.Version, MotdVersion(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("StaleMessageSource");
          target.Backup();
          if (!string.Equals(request.Version, MotdVersion(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("StaleMessageSource");
          started = true;
          target.WriteAtomic(new Dictionary<string, object?> { [entry.Definition.Section + "." + entry.Definition.Key] = desired });
        }, ThingSettings.Communication.MessageOfTheDay.Key);
      // A batch that was not applied after started was set may still have written, so it is
      // reported as unknown rather than failed.
      if (!transaction.Applied) result = started ? WriteResult.Unknown : WriteResult.Failed;
      else {
        // A fresh ConfigFile that never saves re-reads the file, confirming that the value reached
        // disk and not only memory.
        var diskEntry = new ConfigFile(settings.File.ConfigFilePath, false) { SaveOnConfigSet = false }
          .Bind(entry.Definition, "", entry.Description);
        result = string.Equals(entry.Value, desired, StringComparison.Ordinal)
          && string.Equals(diskEntry.Value, desired, StringComparison.Ordinal)
          && string.Equals(settings.Get(ThingSettings.Communication.MessageOfTheDay), desired, StringComparison.Ordinal)
          ? WriteResult.Done : WriteResult.Unknown;
      }
    } catch (InvalidOperationException e) when (e.Message == "StaleMessageSource" && !started) { result = WriteResult.Stale; }
    catch { result = started ? WriteResult.Unknown : WriteResult.Failed; }
    ThingServer.Audit(admin, ThingAction.MessageOfTheDay, default, result == WriteResult.Done ? AuditOutcome.Done : AuditOutcome.Failed,
      request.Action + " message of the day: " + result);
    return Reply(Key(result));
  }
  static Source ReadAnnouncements() {
    RequireAuthority();
    var bytes = ReadBounded(ThingPaths.AnnouncementsFile);
    // A UTF-8 byte order mark is skipped for the text but kept in the bytes, so the version hashes
    // the file exactly as it is stored.
    bool bom = bytes.Length >= 3 && bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191;
    return new Source { Bytes = bytes, Text = utf8.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0)), Version = FileVersion.Hash(bytes), Bom = bom };
  }
  internal static byte[] ReadBounded(string path) {
    // Refuses the file when either it or its folder is a reparse point, such as a symbolic link.
    if ((System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
      || (System.IO.File.GetAttributes(Path.GetDirectoryName(path)!) & FileAttributes.ReparsePoint) != 0)
      throw new IOException("LinkedMessageSource");
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    // The cap is 1 MiB. It is checked against the reported length and again while reading, so a
    // file that grows during the read still stops at the cap.
    if (stream.Length > 1048576) throw new IOException("MessageSourceTooLarge");
    using var buffered = new MemoryStream();
    byte[] chunk = new byte[4096];
    int count;
    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) {
      if (buffered.Length + count > 1048576) throw new IOException("MessageSourceTooLarge");
      buffered.Write(chunk, 0, count);
    }
    return buffered.ToArray();
  }
  static IReadOnlyList<string> Validate(string text) => MessageEditing.ValidateSource(text);
  static WriteResult WriteAnnouncements(string expected, string replacement) {
    RequireAuthority();
    if (Validate(replacement).Count != 0) return WriteResult.Invalid;
    string target = ThingPaths.AnnouncementsFile;
    // A unique temporary name beside the target keeps the later File.Replace on one volume and
    // avoids clashes between concurrent edits.
    string temporary = target + ".edit-" + Guid.NewGuid().ToString("N") + ".tmp";
    bool temporaryCreated = false, confirmedBeforeReplace = false;
    try {
      var original = ReadAnnouncements();
      if (!string.Equals(original.Version, expected, StringComparison.OrdinalIgnoreCase)) return WriteResult.Stale;
      if (Validate(original.Text).Count != 0) return WriteResult.Invalid;
      // Restores the byte order mark when the original had one.
      var bytes = utf8.GetBytes(replacement); if (original.Bom) bytes = new byte[] { 239, 187, 191 }.Concat(bytes).ToArray();
      // Only the first write to this file in a session copies the original to a timestamped
      // backup.
      if (Backups.FirstWriteThisSession(ThingPaths.AnnouncementsFile, written)) {
        File.Copy(ThingPaths.AnnouncementsFile, Backups.Name(ThingPaths.AnnouncementsFile, DateTime.UtcNow)); written.Add(ThingPaths.AnnouncementsFile);
      }
      // CreateNew fails rather than overwriting an existing file, and Flush(true) forces the bytes
      // to disk before the replace.
      using (var handle = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        temporaryCreated = true; handle.Write(bytes, 0, bytes.Length); handle.Flush(true);
      }
      // This is the last version check before replacing. If another save lands between the first
      // read and here, the result is Stale and finally deletes the temporary file.
      if (!FileVersion.Matches(expected, ReadBounded(ThingPaths.AnnouncementsFile))) return WriteResult.Stale;
      confirmedBeforeReplace = true;
      // From here on the target may hold the new bytes, so any later exception is reported as
      // Unknown.
      File.Replace(temporary, ThingPaths.AnnouncementsFile, null); temporaryCreated = false;
      // Hashing the bytes read back confirms that the replace stored exactly what was written.
      if (!FileVersion.Matches(FileVersion.Hash(bytes), ReadBounded(ThingPaths.AnnouncementsFile))) return WriteResult.Unknown;
      // Only a verified write reloads the in-memory announcements.
      ThingServer.ReloadAnnouncements(Announcements.Parse(replacement).Entries);
      int keep = Plugin.Settings!.Get(ThingSettings.Remote.BackupCount);
      // Backups beyond the configured count are pruned; a failed delete is ignored because the new
      // content is already in place.
      foreach (var stale in Backups.ToDelete(ThingPaths.AnnouncementsFile,
          Directory.EnumerateFiles(ThingPaths.DataFolder, "Thing.Announcements.yml.*.bak"), keep))
        try { File.Delete(stale); } catch { }
      return WriteResult.Done;
    } catch {
      return confirmedBeforeReplace ? WriteResult.Unknown : WriteResult.Failed;
    } finally { if (temporaryCreated) try { File.Delete(temporary); } catch { } }
  }
  /// <summary>
  /// Failed and any unlisted result both map to the generic failure key.
  /// </summary>
  static string Key(WriteResult result) => result switch {
    WriteResult.Unknown => "message_unknown", WriteResult.Invalid => "message_invalid", WriteResult.Stale => "message_stale", WriteResult.Done => "message_saved", _ => "message_failed" };
  static IReadOnlyList<string> Reply(string key) => new[] { ThingText.Text(key) };
}
