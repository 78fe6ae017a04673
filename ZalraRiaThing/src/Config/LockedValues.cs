using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Thing.Config
{
    // A small key/value format: pairs separated by ';', key and value by '=', with backslash escaping for both separators
    // and for the backslash itself.
    public static class LockedValues
    {
        /// <summary>
        /// Pairs are joined in the order given and duplicate keys are kept; Decode later keeps only
        /// the first of them.
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<string, string>> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            // A null value is written as an empty value, so it decodes back as "" rather than
            // null.
            return string.Join(";", values.Select(v => Escape(v.Key) + "=" + Escape(v.Value ?? "")));
        }

        // Empty input gives an empty dictionary. The first occurrence of a key wins.
        public static IReadOnlyDictionary<string, string> Decode(string text)
        {
            // Keys are compared ignoring case, so "General.X" and "general.x" count as one setting
            // and the later of them is dropped.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text))
            {
                return values;
            }

            foreach (var pair in Split(text, ';'))
            {
                // Exactly one separator or we do not use the pair. A value that carries an unescaped '=' in it would split into
                // three, and taking parts [0] and [1] anyway would hand the player a key=value split at the wrong place.
                var parts = Split(pair, '=').ToList();
                if (parts.Count != 2)
                {
                    continue;
                }

                var key = Unescape(parts[0]);
                var value = Unescape(parts[1]);
                // A key is stored trimmed and a value as it stands, so " A.B =x" gives the key
                // "A.B" and the value "x".
                if (!string.IsNullOrWhiteSpace(key) && value != null && !values.ContainsKey(key.Trim()))
                {
                    values.Add(key.Trim(), value);
                }
            }
            return values;
        }

        // The locked settings with the text ownText gives for each; settings it gives no text for are left out.
        public static string Compose(LockList list, Func<string, string> ownText)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            if (ownText == null)
            {
                throw new ArgumentNullException(nameof(ownText));
            }

            // ownText returning null drops that setting; returning "" keeps it with an empty
            // value.
            return Encode(list.Locked
                .Select(id => new KeyValuePair<string, string>(id, ownText(id)))
                .Where(pair => pair.Value != null)
                .Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value)));
        }

        private static string Escape(string text)
        {
            // Escape expects non-null text; Encode passes keys unchanged, so a null key would fail
            // here.
            var built = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\\' || c == ';' || c == '=')
                {
                    built.Append('\\');
                }
                built.Append(c);
            }
            return built.ToString();
        }

        // Splits on separators that are not preceded by a backslash, and hands that backslash on with the piece so Unescape can tell
        // an escaped separator from a real one.
        private static IEnumerable<string> Split(string text, char separator)
        {
            var start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    // The character after a backslash is passed over unexamined, so "a\;b" stays
                    // one piece. A trailing backslash steps past the end and ends the loop.
                    i++;        // skip the escaped character
                }
                else if (text[i] == separator)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }
            // The last piece is always returned, so "" yields one empty piece and "a;" yields "a"
            // and "".
            yield return text.Substring(start);
        }

        // Null when the text ends in a lone backslash.
        private static string Unescape(string text)
        {
            var built = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    // Every other escaped character is kept as is, so "\x" unescapes to "x".
                    if (++i >= text.Length)
                    {
                        return null;
                    }
                }
                built.Append(text[i]);
            }
            return built.ToString();
        }
    }
}
