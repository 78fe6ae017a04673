/*
 * Keeps bans and mutes keyed by trimmed platform ID with one record per ID, and warnings as an
 * append-only list, with issue times truncated to the whole second. Ban and Mute go through Put,
 * which validates the target and duration, normalizes the reason, and reports Added, Updated or
 * Unchanged. IsBanned and IsMuted judge records against a caller-supplied clock, and TakeExpired
 * and TakeExpiredMutes remove lapsed entries. Save writes a header and one tab-separated line per
 * record, and Load reads that text back, counting unreadable lines. Durations turns command text
 * into a capped TimeSpan and back into a short label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZalraRia.Thing.Admin;

namespace ZalraRia.Thing.Moderation
{
    // A platform ID and the display name seen with it.
    public readonly struct Actor
    {
        /// <summary>
        /// The ID is trimmed here and again in every lookup, so dictionary keys and queries agree;
        /// the name is kept as given.
        /// </summary>
        public Actor(string id, string name) { Id = (id ?? "").Trim(); Name = name ?? ""; }
        public string Id { get; }
        public string Name { get; }
    }

    // One active restriction or warning. Sanctions carry their admin, reason, and the instant they stop applying; the Warn
    // rung carries no expiry.
    public sealed class LedgerRecord
    {
        public LedgerRecord(RecordKind kind, Actor target, Actor admin, string reason, DateTime atUtc, DateTime? expiresUtc)
        { Kind = kind; Target = target; Admin = admin; Reason = reason ?? ""; AtUtc = atUtc; ExpiresUtc = expiresUtc; }

        public RecordKind Kind { get; }
        public Actor Target { get; }
        public Actor Admin { get; }
        public string Reason { get; }
        public DateTime AtUtc { get; }
        public DateTime? ExpiresUtc { get; }

        /// <summary>
        /// A null expiry means permanent. Otherwise the record stops applying at the exact expiry
        /// instant, so when nowUtc equals ExpiresUtc it is already inactive.
        /// </summary>
        public bool ActiveAt(DateTime nowUtc) => !ExpiresUtc.HasValue || nowUtc < ExpiresUtc.Value;
    }

    // Pure moderation state -- the bans and mutes a server holds for its clients, plus warnings -- with none of the clock,
    // files, networking, or engine API its players are checked against.
    public sealed class ModerationLedger
    {
        const string Header = "# Thing moderation ledger (managed by Thing on the server; one entry per line, tab-separated)";
        /// <summary>
        /// Second-resolution UTC with a literal Z. Second truncates stored times, so they
        /// round-trip through this format without loss.
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Keys use ordinal comparison, so IDs that differ only in case are separate entries.
        /// </summary>
        readonly Dictionary<string, LedgerRecord> bans = new Dictionary<string, LedgerRecord>(StringComparer.Ordinal);
        readonly Dictionary<string, LedgerRecord> mutes = new Dictionary<string, LedgerRecord>(StringComparer.Ordinal);
        readonly List<LedgerRecord> warnings = new List<LedgerRecord>();

        /// <summary>
        /// These are read-only views over the live collections, so later changes show through them.
        /// </summary>
        public IReadOnlyDictionary<string, LedgerRecord> Bans => bans;
        public IReadOnlyDictionary<string, LedgerRecord> Mutes => mutes;
        public IReadOnlyList<LedgerRecord> Warnings => warnings;

        // Ban or renew an ID -- permanent when duration is null. Renewal resets the clock.
        public LedgerChange Ban(Actor target, Actor admin, string reason, DateTime nowUtc, TimeSpan? duration)
            => Put(bans, RecordKind.Ban, target, admin, reason, nowUtc, duration);

        /// <summary>
        /// Returns Removed whenever an entry existed, even one that had already expired but was not
        /// yet swept.
        /// </summary>
        public LedgerChange Unban(string id) => bans.Remove((id ?? "").Trim()) ? LedgerChange.Removed : LedgerChange.Unchanged;

        /// <summary>
        /// An expired ban that is still stored reads as not banned, so checks are correct before
        /// TakeExpired runs.
        /// </summary>
        public bool IsBanned(string id, DateTime nowUtc) => bans.TryGetValue((id ?? "").Trim(), out LedgerRecord r) && r.ActiveAt(nowUtc);

        // Connection bans that ran out since the last sweep, removed from the ledger and returned for logging.
        public IReadOnlyList<LedgerRecord> TakeExpired(DateTime nowUtc) => Take(bans, nowUtc);

        public LedgerChange Mute(Actor target, Actor admin, string reason, DateTime nowUtc, TimeSpan? duration)
            => Put(mutes, RecordKind.Mute, target, admin, reason, nowUtc, duration);

        public LedgerChange Unmute(string id) => mutes.Remove((id ?? "").Trim()) ? LedgerChange.Removed : LedgerChange.Unchanged;

        public bool IsMuted(string id, DateTime nowUtc) => mutes.TryGetValue((id ?? "").Trim(), out LedgerRecord r) && r.ActiveAt(nowUtc);

        public IReadOnlyList<LedgerRecord> TakeExpiredMutes(DateTime nowUtc) => Take(mutes, nowUtc);

        // Warnings accumulate, one entry per warning.
        public void Warn(Actor target, Actor admin, string reason, DateTime nowUtc)
        {
            Require(target);
            warnings.Add(new LedgerRecord(RecordKind.Warn, target, admin, Reasons.Normalize(reason), Second(nowUtc), null));
        }

        public IReadOnlyList<LedgerRecord> WarningsFor(string id)
        {
            // Returns a snapshot in the order the warnings were added. The trimmed ID must equal
            // the stored ID exactly; there is no prefix matching as in GameListFile.
            return warnings.Where(w => w.Target.Id == (id ?? "").Trim()).ToList();
        }

        // --- text ---------------------------------------------------------------------------------------------------

        public string Save()
        {
            var text = new StringBuilder(Header).Append('\n');
            // Ordering by ID makes the output identical for identical state. Warnings keep
            // insertion order.
            foreach (var b in bans.Values.OrderBy(r => r.Target.Id, StringComparer.Ordinal)) text.Append(Line(b)).Append('\n');
            foreach (var m in mutes.Values.OrderBy(r => r.Target.Id, StringComparer.Ordinal)) text.Append(Line(m)).Append('\n');
            foreach (var w in warnings) text.Append(Line(w)).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// skipped counts non-blank lines that fail TryParse or have an empty target ID. A line
        /// counts as a comment only when '#' is its very first character.
        /// </summary>
        public static ModerationLedger Load(string text, out int skipped)
        {
            var ledger = new ModerationLedger();
            skipped = 0;
            foreach (var raw in (text ?? "").Split('\n'))
            {
                // Splitting on '\n' leaves a '\r' from CRLF text. Removing it keeps the last
                // field, the reason, from carrying it.
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (!TryParse(line, out LedgerRecord record) || record.Target.Id.Length == 0) { skipped++; continue; }
                // Later lines win. Already expired records load too; the next sweep removes them.
                if (record.Kind == RecordKind.Ban) ledger.bans[record.Target.Id] = record;
                else if (record.Kind == RecordKind.Mute) ledger.mutes[record.Target.Id] = record;
                else ledger.warnings.Add(record);
            }
            return ledger;
        }

        static LedgerChange Put(Dictionary<string, LedgerRecord> map, RecordKind kind, Actor target, Actor admin, string reason, DateTime nowUtc, TimeSpan? duration)
        {
            Require(target);
            // Zero or negative durations throw rather than becoming permanent, so null is the only
            // way to get a permanent record.
            if (duration.HasValue && duration.Value <= TimeSpan.Zero) throw new ArgumentException("Expected a positive duration.", "duration");
            // Example: a call at 12:00:05.700 is stored at 12:00:05, and a 30-minute duration then
            // expires at 12:30:05.
            DateTime at = Second(nowUtc);
            DateTime? expires = duration.HasValue ? at + duration.Value : (DateTime?)null;
            string note = Reasons.Normalize(reason);
            if (map.TryGetValue(target.Id, out LedgerRecord existing))
            {
                // Restating an identical permanent sanction is a no-op.
                if (existing.Reason == note && !existing.ExpiresUtc.HasValue && !expires.HasValue) return LedgerChange.Unchanged;
                // Any other restatement, including an identical timed one, replaces the record.
                // This records the new admin, target name and issue time.
                map[target.Id] = new LedgerRecord(kind, target, admin, note, at, expires);
                return LedgerChange.Updated;
            }
            map[target.Id] = new LedgerRecord(kind, target, admin, note, at, expires);
            return LedgerChange.Added;
        }

        static IReadOnlyList<LedgerRecord> Take(Dictionary<string, LedgerRecord> map, DateTime nowUtc)
        {
            // The list is built with ToList before any removal, so the dictionary is not changed
            // while its values are being enumerated.
            var removed = map.Values.Where(r => !r.ActiveAt(nowUtc)).OrderBy(r => r.Target.Id, StringComparer.Ordinal).ToList();
            foreach (var r in removed) map.Remove(r.Target.Id);
            return removed;
        }

        static void Require(Actor target)
        {
            if (target.Id.Length == 0) throw new ArgumentException("A moderation target needs a platform ID.", "target");
        }

        /// <summary>
        /// Drops sub-second ticks, so 10:15:30.999 becomes 10:15:30. The result is labelled Utc
        /// without any time-zone conversion, whatever Kind the input had.
        /// </summary>
        static DateTime Second(DateTime utc) => DateTime.SpecifyKind(new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond)), DateTimeKind.Utc);

        static string Time(DateTime utc) => utc.ToString(TimeFormat, CultureInfo.InvariantCulture);

        // kind <TAB> target id <TAB> target name <TAB> admin id <TAB> admin name <TAB> issued <TAB> expires <TAB> reason
        static string Line(LedgerRecord r) => string.Join("\t", new[]
        {
            r.Kind.ToString().ToLowerInvariant(), AuditEntry.Escape(r.Target.Id), AuditEntry.Escape(r.Target.Name),
            AuditEntry.Escape(r.Admin.Id), AuditEntry.Escape(r.Admin.Name), Time(r.AtUtc),
            r.ExpiresUtc.HasValue ? Time(r.ExpiresUtc.Value) : "-", AuditEntry.Escape(r.Reason),
        });

        /// <summary>
        /// A line needs exactly eight tab-separated fields. An unknown kind, a bad issue time, a
        /// warning with an expiry, or a text field that fails AuditEntry.TryUnescape rejects the
        /// whole line, so no partial record loads.
        /// </summary>
        static bool TryParse(string line, out LedgerRecord record)
        {
            record = null;
            var part = line.Split('\t');
            if (part.Length != 8) return false;
            RecordKind kind;
            switch (part[0])
            {
                case "ban": kind = RecordKind.Ban; break;
                case "mute": kind = RecordKind.Mute; break;
                case "warn": kind = RecordKind.Warn; break;
                default: return false;
            }
            if (!TryTime(part[5], out DateTime at)) return false;
            DateTime? expires = null;
            // "-" is the expiry field that Save writes for a record with no expiry.
            if (part[6] != "-")
            {
                // Warnings never expire, and an unparsable expiry is a corrupt line rather than a default.
                if (kind == RecordKind.Warn || !TryTime(part[6], out DateTime until)) return false;
                expires = until;
            }
            if (!AuditEntry.TryUnescape(part[1], out string id) || !AuditEntry.TryUnescape(part[2], out string name)
                || !AuditEntry.TryUnescape(part[3], out string adminId) || !AuditEntry.TryUnescape(part[4], out string adminName)
                || !AuditEntry.TryUnescape(part[7], out string reason)) return false;
            record = new LedgerRecord(kind, new Actor(id, name), new Actor(adminId, adminName), reason, at, expires);
            return true;
        }

        // Exact format only.
        static bool TryTime(string text, out DateTime utc)
        {
            // AssumeUniversal together with AdjustToUniversal reads the Z-stamped text as UTC and
            // does not shift it into local time. On failure TryParseExact yields
            // DateTime.MinValue, which SpecifyKind still marks as Utc.
            bool exact = DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
            utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return exact;
        }
    }

    // Text in, length out, shared by the commands and any game HUD. A bare number takes the default unit; the result is
    // capped at the maximum, counted in the default unit.
    public static class Durations
    {
        /// <summary>
        /// Returns null for empty text, a non-positive or non-numeric count, or a suffix other than
        /// m, h or d. Example: "3d" with Hours and maximum 48 is 4320 minutes, capped at 2880 (48
        /// h). "90" with Minutes and maximum 120 gives 90 minutes.
        /// </summary>
        public static TimeSpan? Parse(string text, DurationUnit defaultUnit, int maximum)
        {
            string s = (text ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return null;
            char unit = s[s.Length - 1];
            string number = char.IsDigit(unit) ? s : s.Substring(0, s.Length - 1);
            // NumberStyles.None and the digit check reject signs, spaces and decimal points. A
            // count too large for long fails TryParse and returns null.
            if (number.Length == 0 || !number.All(char.IsDigit) || !long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out long n) || n <= 0) return null;
            char letter = char.IsDigit(unit) ? (defaultUnit == DurationUnit.Hours ? 'h' : 'm') : unit;
            double minutes;
            switch (letter)
            {
                case 'h': minutes = n * 60.0; break;
                case 'd': minutes = n * 1440.0; break;
                case 'm': minutes = n; break;
                default: return null;
            }
            double capMinutes = defaultUnit == DurationUnit.Hours ? maximum * 60.0 : maximum;
            return TimeSpan.FromMinutes(Math.Min(minutes, capMinutes));
        }

        // "1d 3h 40m"
        public static string Describe(TimeSpan span)
        {
            // Rounds to whole minutes and clamps negative spans to zero. Example: 1660 minutes
            // gives 1660/1440 = 1d, (1660/60)%24 = 3h and 1660%60 = 40m. Exactly two hours gives
            // "2h" with no minutes part, and a zero span gives "0m".
            long minutes = (long)Math.Max(0, Math.Round(span.TotalMinutes));
            var parts = new List<string>();
            if (minutes / 1440 > 0) parts.Add((minutes / 1440).ToString(CultureInfo.InvariantCulture) + "d");
            if ((minutes / 60) % 24 > 0) parts.Add(((minutes / 60) % 24).ToString(CultureInfo.InvariantCulture) + "h");
            if (minutes % 60 > 0 || parts.Count == 0) parts.Add((minutes % 60).ToString(CultureInfo.InvariantCulture) + "m");
            return string.Join(" ", parts);
        }
    }
}
