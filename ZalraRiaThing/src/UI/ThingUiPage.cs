/*
 * Builds and checks a tab-separated text page of at most twelve rows for the Thing UI, cut out of
 * a longer row sequence. Encode writes one header line (marker, page name, offset, total, optional
 * version) followed by the rows at that offset. TryDecode accepts only a line list whose header
 * and row count agree, and rebuilds a ThingUiPage from it. Page names come from the fixed Known
 * set, and row ids must pass PlatformId on both sides. The other row fields are clipped to byte
 * limits before escaping.
 */
namespace ZalraRia.Thing.UI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using ZalraRia.Thing.Admin;
    using ZalraRia.Thing.Communication;

    // One bounded read-only page.
    public sealed class ThingUiRow
    {
        public ThingUiRow(string kind, string id, string caption, string detail)
        {
            Kind = kind; Id = id; Caption = caption; Detail = detail;
        }
        public string Kind { get; }
        public string Id { get; }
        public string Caption { get; }
        public string Detail { get; }
    }

    public sealed class ThingUiPage
    {
        /// <summary>
        /// Rows per page; TryDecode also caps the line count at PageSize + 1, the header plus one
        /// full page.
        /// </summary>
        public const int PageSize = 12;
        public const int MaxTotal = 10000;
        const string Marker = "THING_UI_PAGE";
        public string Page { get; }
        public int Offset { get; }
        public int Total { get; }
        public string Version { get; }
        public IReadOnlyList<ThingUiRow> Rows { get; }

        ThingUiPage(string page, int offset, int total, IReadOnlyList<ThingUiRow> rows, string version = "")
        {
            Page = page; Offset = offset; Total = total; Rows = rows; Version = version;
        }

        // One closed set of page names.
        public static bool Known(string page)
        {
            // Exactly fourteen names, compared exactly, so case variants or padded names are
            // rejected.
            return page == "players" || page == "moderation" || page == "audit" ||
                page == "permitted" || page == "admins" || page == "grants" ||
                page == "announcements" ||
                page == "delve" || page == "delve_actions" || page == "delve_due" ||
                page == "delve_nearest" || page == "delve_nature" ||
                page == "config_files" || page == "config_entries";
        }

        // Announcements are deliberately outside settings-read eligibility.
        public static bool AdminReadPage(string page)
        {
            // Leaves six pages eligible: players, moderation, audit, permitted, admins and grants.
            return Known(page) && page != "announcements" && page != "delve" &&
                page != "delve_actions" && page != "delve_due" && page != "delve_nearest" &&
                page != "delve_nature" && page != "config_files" &&
                page != "config_entries";
        }

        // The client-provided identity is opaque and bounded.
        public static bool PlatformId(string id)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so the bound is the
            // 256-byte UTF-8 size, not the character count.
            return !string.IsNullOrWhiteSpace(id) && System.Text.Encoding.UTF8.GetByteCount(id) <= 256 &&
                id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ':' || c == '.');
        }

        public static IReadOnlyList<string> Encode(string page, int offset, IEnumerable<ThingUiRow> source, string version = "")
        {
            if (version.Length > 0 && !MessageEditing.Version(version)) throw new ArgumentException("Invalid page version.");
            if (!Known(page) || offset < 0 || offset >= MaxTotal)
                throw new ArgumentException("Invalid Thing page.");
            // Total counts at most MaxTotal rows; with an offset past the end the header is still
            // written and no row lines follow.
            var rows = source.Take(MaxTotal).ToList();
            var lines = new List<string> { Marker + "\t" + page + "\t" + offset.ToString(CultureInfo.InvariantCulture) + "\t" + rows.Count.ToString(CultureInfo.InvariantCulture) + (version.Length == 0 ? "" : "\t" + version) };
            foreach (var row in rows.Skip(offset).Take(PageSize))
            {
                // Ids are not clipped, so one id that fails PlatformId aborts the whole page
                // instead of being shortened.
                if (!PlatformId(row.Id)) throw new ArgumentException("Invalid row identity.");
                lines.Add(string.Join("\t", new[] {
                    AuditEntry.Escape(Clip(row.Kind, 16)), AuditEntry.Escape(row.Id),
                    AuditEntry.Escape(Clip(row.Caption, 128)), AuditEntry.Escape(Clip(row.Detail, 224))}));
            }
            return lines;
        }

        /// <summary>
        /// Keeps the longest prefix whose counted UTF-8 size fits the limit, counting each
        /// surrogate half as three bytes; null becomes empty.
        /// </summary>
        static string Clip(string text, int bytes)
        {
            text = text ?? ""; int used = 0, length = 0;
            foreach (char character in text)
            {
                int size = char.IsSurrogate(character) ? 3 : Encoding.UTF8.GetByteCount(character.ToString());
                if (used + size > bytes) break;
                used += size; length++;
            }
            // Dropping a trailing high surrogate keeps a surrogate pair from being cut in half.
            if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
            return text.Substring(0, length);
        }

        public static bool TryDecode(IReadOnlyList<string> lines, out ThingUiPage page)
        {
            page = null;
            if (lines == null || lines.Count < 1 || lines.Count > PageSize + 1) return false;
            string[] header = lines[0].Split('\t');
            // NumberStyles.None rejects signs and spaces, and the row count must match what Encode
            // would produce: total 30 with offset 24 needs exactly 6 row lines, and an offset at
            // or past total needs none.
            if (header.Length != 4 && header.Length != 5 || (header.Length == 5 && !MessageEditing.Version(header[4])) ||
                header[0] != Marker || !Known(header[1]) || !int.TryParse(header[2],
                NumberStyles.None, CultureInfo.InvariantCulture, out int offset) ||
                offset < 0 || offset >= MaxTotal || !int.TryParse(header[3], NumberStyles.None,
                CultureInfo.InvariantCulture, out int total) || total < 0 || total > MaxTotal ||
                lines.Count - 1 !=
                Math.Min(PageSize, Math.Max(0, total - offset))) return false;
            var rows = new List<ThingUiRow>();
            foreach (string line in lines.Skip(1))
            {
                string[] parts = line.Split('\t'); string[] value = new string[4];
                // Each row must split into exactly four fields and every field must unescape
                // before the id check runs on the unescaped value.
                if (parts.Length != 4) return false;
                for (int index = 0; index < value.Length; index++)
                    if (!AuditEntry.TryUnescape(parts[index], out value[index])) return false;
                if (!PlatformId(value[1])) return false;
                rows.Add(new ThingUiRow(value[0], value[1], value[2], value[3]));
            }
            page = new ThingUiPage(header[1], offset, total, rows, header.Length == 5 ? header[4] : "");
            return true;
        }
    }
}
