using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalraRia.Thing.Admin {
    /// <summary>
    /// What happened with an administrative action, recorded where the host
    /// administers.
    /// </summary>
    public sealed class AuditEntry {
        /// <summary>
        /// Literal 'Z' and seconds precision; TryParse reads exactly this format back.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public AuditEntry(System.DateTime timeUtc, string adminId, string adminName, ThingAction action, string targetId, string targetName, AuditOutcome outcome, string detail) {
            // The file keeps seconds, nothing finer (see ToLine). The constructor
            // therefore cuts to the same precision as the file, so an entry this
            // run sees equals, field for field, the same entry read back tomorrow:
            // nothing may act on a value that a restart would silently change.
            TimeUtc = System.DateTime.SpecifyKind(new System.DateTime(timeUtc.Ticks - timeUtc.Ticks % TimeSpan.TicksPerSecond), System.DateTimeKind.Utc);
            // Nulls become empty strings, so ToLine and Escape never see null.
            AdminId = adminId ?? "";
            AdminName = adminName ?? "";
            Action = action;
            TargetId = targetId ?? "";
            TargetName = targetName ?? "";
            Outcome = outcome;
            Detail = detail ?? "";
        }

        public System.DateTime TimeUtc { get; }
        public string AdminId { get; }
        public string AdminName { get; }
        public ThingAction Action { get; }
        public string TargetId { get; }
        public string TargetName { get; }
        public AuditOutcome Outcome { get; }
        public string Detail { get; }

        /// <summary>
        /// The action is written by verb, and the outcome as lower-case enum text, which TryParse
        /// maps back by name: renaming an AuditOutcome member changes the file.
        /// </summary>
        public string ToLine() => string.Join("\t", new[] {
            TimeUtc.ToString(TimeFormat, CultureInfo.InvariantCulture),
            Escape(AdminId), Escape(AdminName),
            ActionCatalog.Info(Action).Verb,
            Escape(TargetId), Escape(TargetName),
            Outcome.ToString().ToLowerInvariant(),
            Escape(Detail)});

        /// <summary>
        /// Exactly eight tab-separated fields. Since Escape removes raw tabs, a field containing a
        /// tab always shows up as a wrong count.
        /// </summary>
        public static bool TryParse(string line, out AuditEntry entry) {
            entry = null;
            if (string.IsNullOrEmpty(line)) return false;
            var f = line.Split('\t');
            if (f.Length != 8) return false;
            // AssumeUniversal together with AdjustToUniversal keeps the written Z time unshifted
            // by the local zone.
            if (!DateTime.TryParseExact(f[0], TimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)) return false;
            // The verb names the action. Never the reverse: a number in a line
            // would stop meaning anything the day a new action lands above it.
            var info = ActionCatalog.FromVerb(f[3]);
            if (info == null) return false;
            var outcome = f[6] switch {
                "done" => AuditOutcome.Done,
                "refused" => AuditOutcome.Refused,
                "failed" => AuditOutcome.Failed,
                _ => (AuditOutcome?)null };
            if (outcome == null) return false;
            if (!TryUnescape(f[1], out var aId) || !TryUnescape(f[2], out var aName)
                || !TryUnescape(f[4], out var tId) || !TryUnescape(f[5], out var tName)
                || !TryUnescape(f[7], out var detail)) return false;
            // Kind=UTC, like SpecifyKind above: a parsed entry must be an equal
            // of the one it was written from, or nothing comparing entries holds.
            entry = new AuditEntry(DateTime.SpecifyKind(t, DateTimeKind.Utc), aId, aName,
                info.Action, tId, tName, outcome.Value, detail);
            return true;
        }

        // The log is line-based text, so a tab, line ending or backslash in a
        // name or detail must never split, merge or forge an entry. Unescaping
        // is strict: an unknown sequence parses as NO entry, so a bad line can
        // never pass as text that was never written.
        public static string Escape(string text) {
            // Throws on null; AuditEntry fields are never null, but other callers must pass a
            // string.
            var s = new StringBuilder(text.Length);
            foreach (var c in text) {
                switch (c) {
                    case '\\': s.Append(@"\\"); break;
                    case '\t': s.Append(@"\t"); break;
                    case '\r': s.Append(@"\r"); break;
                    case '\n': s.Append(@"\n"); break;
                    default: s.Append(c); break;
                }
            }
            return s.ToString();
        }

        public static bool TryUnescape(string text, out string value) {
            var s = new StringBuilder(text.Length);
            value = "";
            for (var i = 0; i < text.Length; i++) {
                var c = text[i];
                if (c != '\\') { s.Append(c); continue; }
                // A trailing lone backslash is malformed and fails the parse.
                if (++i >= text.Length) return false;
                switch (text[i]) {
                    case '\\': s.Append('\\'); break;
                    case 't': s.Append('\t'); break;
                    case 'r': s.Append('\r'); break;
                    case 'n': s.Append('\n'); break;
                    default: return false;
                }
            }
            value = s.ToString();
            return true;
        }
    }

    /// <summary>
    /// Names and dates the daily audit files. No cache and no state of its
    /// own: every call works only on what it is handed.
    /// </summary>
    public static class AuditLog {
        /// <summary>
        /// Names look like "audit-2024-03-05.log" for the UTC day passed in.
        /// </summary>
        private const string Prefix = "audit-";
        private const string Suffix = ".log";

        /// <summary>Keep at least something, and never ask for anything absurd.</summary>
        public static int ClampDays(int days) => Math.Min(365, Math.Max(1, days));

        public static string FileName(DateTime utc) => Prefix + utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Suffix;

        /// <summary>The day a log file is named for, or false for any other file next to it.</summary>
        public static bool TryDate(string fileName, out DateTime date) {
            date = default;
            if (fileName == null || !fileName.StartsWith(Prefix, StringComparison.Ordinal) || !fileName.EndsWith(Suffix, StringComparison.Ordinal)) return false;
            // Exact format, so "audit-2024-3-5.log" or any other name is not treated as a log.
            if (!DateTime.TryParseExact(fileName.Substring(Prefix.Length, fileName.Length - Prefix.Length - Suffix.Length),
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return false;
            date = DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            return true;
        }

        /// <summary>True once the file has been kept for the whole window. Never for a file that is not a log.</summary>
        public static bool Expired(string fileName, DateTime nowUtc, int days) =>
            TryDate(fileName, out var day) && (nowUtc.Date - day).TotalDays >= ClampDays(days);
    }
}
