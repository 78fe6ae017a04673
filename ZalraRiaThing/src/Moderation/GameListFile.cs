/*
 * Reads a line-based ID list and answers membership queries against it. Parse splits on newlines,
 * trims each line, drops blanks and lines starting with "//", and keeps the first copy of each
 * exact duplicate in file order. Contains trims the queried ID and tests it against every entry
 * through Same.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Moderation
{
    public static class GameListFile
    {
        public static IReadOnlyList<string> Parse(string text)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                string value = raw.Trim();
                // Trim also strips a trailing '\r', so CRLF text parses the same as LF text.
                if (value.Length == 0 || value.StartsWith("//", StringComparison.Ordinal) || !seen.Add(value)) continue;
                result.Add(value);
            }
            return result;
        }

        // Bare-number entries also match the numeric part of a prefixed ID, and vice versa, so "12345" and
        // "WIN_12345" are one person; two different prefixed IDs never match.
        public static bool Contains(IEnumerable<string> list, string id)
        {
            // An empty or whitespace-only ID matches nothing, even if the list somehow holds an
            // empty entry.
            string wanted = (id ?? "").Trim();
            if (wanted.Length == 0) return false;
            return list.Any(entry => Same(entry, wanted));
        }

        static bool Same(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            int sa = a.IndexOf('_'), sb = b.IndexOf('_');
            if (sa >= 0 && sb >= 0) return false;
            string va = sa >= 0 ? a.Substring(sa + 1) : a, vb = sb >= 0 ? b.Substring(sb + 1) : b;
            // Only all-digit remainders match across forms: "12345" against "WIN_12345" compares
            // "12345" with "12345" and succeeds, while "abc" against "WIN_abc" fails the digit
            // check. The split uses the first underscore, so "WIN_1_2" has the remainder "1_2" and
            // never matches a bare number.
            return va.Length > 0 && va.All(char.IsDigit) && string.Equals(va, vb, StringComparison.Ordinal);
        }
    }
}
