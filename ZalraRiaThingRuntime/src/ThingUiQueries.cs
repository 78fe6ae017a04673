/*
 * Answers "ui-read" requests on the server with one encoded page of rows drawn from online
 * players, the moderation ledger, the permit or admin lists, access grants or recent audit log
 * lines. TryRead checks the server and product state, then authorization, then the arguments. Only
 * after that does it build a lazy row sequence, hand it to ThingUiPage.Encode with the offset, and
 * record the read in the audit log. AuditTail feeds the audit page from the ends of up to three
 * dated log files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.UI;

namespace ZalraRia.Thing.Runtime
{
    public static class ThingUiQueries
    {
        /// <summary>
        /// Returns false only when args is empty or its first entry is not "ui-read" (any case);
        /// every other outcome returns true with either refusal text or page lines in lines.
        /// </summary>
        public static bool TryRead(IReadOnlyList<string> args, Actor admin, bool fromLocalAuthority, bool requesterIsAdmin, out IReadOnlyList<string> lines, bool playersOnly = false)
        {
            lines = Array.Empty<string>();
            if (args.Count == 0 || !string.Equals(args[0], "ui-read", StringComparison.OrdinalIgnoreCase)) return false;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ThingServer.Active || !ThingModules.ProductActive(out ConfigBlockReason reason))
            { lines = new[] { ThingText.Text("refused_product_off") }; return true; }
            // Remote non-admins get through only in playersOnly mode, and the next check then
            // limits that mode to the "players" page.
            if (!fromLocalAuthority && !requesterIsAdmin && !playersOnly) { lines = new[] { ThingText.Text("refused_not_admin") }; return true; }
            // `playersOnly` is the bounded online-player picker used by the visible admin's Access Players
            // page. It intentionally reads only the already authorized canonical peer list, never logs.
            if (args.Count != 3 || !ThingUiPage.AdminReadPage(args[1]) || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int offset) || offset < 0 || offset >= ThingUiPage.MaxTotal || (playersOnly && args[1] != "players"))
            { lines = new[] { ThingText.Text(playersOnly && args.Count == 3 && args[1] != "players" ? "refused_not_admin" : "ui_read_invalid") }; return true; }
            // From here args holds exactly three entries, and offset is plain digits
            // (NumberStyles.None rejects signs and spaces) within 0 to MaxTotal minus one.
            try
            {
                // The players page sorts by id with ordinal order and the moderation page puts the
                // newest entries first. Any accepted page not named here falls through to
                // AuditTail. Rows stay lazy until Encode walks them, so read errors land in the
                // catch.
                IEnumerable<ThingUiRow> rows = args[1] == "players"
                    ? ThingServer.Online().Where(p => ThingUiPage.PlatformId(p.Actor.Id)).OrderBy(p => p.Actor.Id, StringComparer.Ordinal).Select(p => new ThingUiRow("player", p.Actor.Id, p.Actor.Name, p.Actor.Id))
                    : args[1] == "moderation"
                        ? ThingServer.Ledger.Bans.Values.Concat(ThingServer.Ledger.Mutes.Values).Concat(ThingServer.Ledger.Warnings).Where(r => ThingUiPage.PlatformId(r.Target.Id)).OrderByDescending(r => r.AtUtc).Select(r => new ThingUiRow(r.Kind.ToString().ToLowerInvariant(), r.Target.Id, r.Target.Name, $"{r.AtUtc.ToString("u", CultureInfo.InvariantCulture)} | {r.ExpiresUtc?.ToString("u", CultureInfo.InvariantCulture) ?? "-"} | {r.Reason}"))
                    : (args[1] == "permitted" || args[1] == "admins")
                        ? ThingLists.Read(args[1] == "admins").Select(id => new ThingUiRow(args[1] == "admins" ? "admin" : "permit", id, id, ""))
                    : (args[1] == "grants" ? ThingAccess.Rows() : AuditTail());
                lines = ThingUiPage.Encode(args[1], offset, rows, "");
                // Every page other than those named here, moderation included, is recorded as
                // AuditView.
                ThingAction auditAction = args[1] == "admins" ? ThingAction.AdminListView : (args[1] == "permitted" ? ThingAction.PermitListView : (args[1] == "grants" ? ThingAction.GrantEdit : (args[1] == "players" ? ThingAction.ListPlayers : ThingAction.AuditView)));
                // Runs only after Encode succeeds, so a failed read is not audited, for example
                // "UI page players offset 0".
                ThingServer.Audit(admin, auditAction, default, AuditOutcome.Done, "UI page " + args[1] + " offset " + offset.ToString(CultureInfo.InvariantCulture));
            }
            catch { lines = new[] { ThingText.Text("ui_read_failed") }; }
            return true;
        }

        /// <summary>
        /// At most 512 enumerated files are considered before the date filter. Of those, the three
        /// names that sort last by ordinal order are read.
        /// </summary>
        private static IEnumerable<ThingUiRow> AuditTail()
        {
            if (!Directory.Exists(ThingPaths.DataFolder)) yield break;
            // Shared across files so row ids such as audit-0, audit-1 stay unique within one call.
            int index = 0;
            // Bounded both by file count and tail bytes so a large audit history cannot allocate without limit.
            foreach (string file in Directory.EnumerateFiles(ThingPaths.DataFolder, "audit-*.log").Take(512).Where(path => AuditLog.TryDate(Path.GetFileName(path), out _)).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(3))
            {
                string text;
                bool partial;
                const int AuditTailBytes = 64 * 1024;
                // FileShare.ReadWrite allows reading a log that is still open for writing.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A 100,000-byte file gives count 65,536, partial true, and a seek to byte
                    // 34,464.
                    int count = (int)Math.Min(AuditTailBytes, stream.Length);
                    partial = stream.Length > count;
                    stream.Seek(-count, SeekOrigin.End);
                    byte[] buffer = new byte[count];
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or end of file.
                    int offset = 0; while (offset < buffer.Length) { int read = stream.Read(buffer, offset, buffer.Length - offset); if (read == 0) break; offset += read; }
                    text = Encoding.UTF8.GetString(buffer, 0, offset);
                }
                // When partial, the first line may be cut, so it is skipped. Lines over 4096 chars
                // are dropped. Reversing puts the last written lines first, capped at 512 per
                // file, and lines that fail AuditEntry.TryParse are skipped.
                foreach (string raw in text.Split('\n').Skip(partial ? 1 : 0).Where(line => line.Length <= 4096).Reverse().Take(512))
                    if (AuditEntry.TryParse(raw.TrimEnd('\r'), out AuditEntry e)) yield return new ThingUiRow("audit", "audit-" + index++.ToString(), e.TimeUtc.ToString("u", CultureInfo.InvariantCulture) + " | " + e.AdminName + " | " + ActionCatalog.Info(e.Action).Verb, e.TargetName + " | " + e.Outcome + " | " + e.Detail);
            }
        }
    }
}
