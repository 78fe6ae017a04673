using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Thing.Communication
{
    public sealed class Announcement
    {
        public Announcement(int minutes, string text)
        {
            Minutes = minutes;
            Text = text;
        }

        /// <summary>Real minutes between repeats.</summary>
        public int Minutes { get; }

        public string Text { get; }
    }

    public sealed class AnnouncementFile
    {
        internal AnnouncementFile(IReadOnlyList<Announcement> entries, IReadOnlyList<string> problems)
        {
            Entries = entries;
            Problems = problems;
        }

        /// <summary>The parsed announcements, in file order.</summary>
        public IReadOnlyList<Announcement> Entries { get; }

        /// <summary>One message per entry that could not be understood, naming its line.</summary>
        public IReadOnlyList<string> Problems { get; }
    }

    /// <summary>
    /// The shared announcement file: one YAML block list in a fixed shape, each entry <c>- "MINUTES|text"</c>.
    /// Parsing and formatting only; reading, writing, and the clock live with the host.
    /// </summary>
    public static class Announcements
    {
        /// <summary>The largest accepted minute count.</summary>
        public const int MaxMinutes = 1440;

        /// <summary>The longest accepted text.</summary>
        public const int MaxText = 500;

        /// <summary>
        /// Format always writes this header first; Parse skips it because it starts with '#'.
        /// </summary>
        private const string Header =
            "# Thing announcements: one entry per line, minutes|text (real minutes between repeats, 1 to 1440)";

        /// <summary>Read the file, keeping each line that can be understood and reporting the rest.</summary>
        public static AnnouncementFile Parse(string? text)
        {
            var entries = new List<Announcement>();
            var problems = new List<string>();
            // Split on '\n' only; Trim below removes a trailing '\r', so CRLF files parse too.
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Line numbers count from 1, and blank and comment lines are counted too.
                string where = "line " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                if (!line.StartsWith("-", StringComparison.Ordinal))
                {
                    problems.Add(where + "expected a list entry starting with -");
                    continue;
                }
                string item = line.Substring(1).Trim();
                // One matching quote is removed from each end; an opening quote with no match
                // stays in place, which makes the minutes fail to parse.
                if (item.Length >= 2 && (item[0] == '"' || item[0] == '\''))
                {
                    if (item[item.Length - 1] == item[0]) item = item.Substring(1, item.Length - 2);
                }
                int bar = item.IndexOf('|');
                if (bar < 0)
                {
                    problems.Add(where + "expected minutes|text");
                    continue;
                }
                // NumberStyles.None allows digits only, so "+5", "-5" and "1,000" are all refused.
                if (!int.TryParse(item.Substring(0, bar).Trim(), NumberStyles.None, CultureInfo.InvariantCulture,
                        out int minutes) || minutes < 1 || minutes > MaxMinutes)
                {
                    problems.Add(where + "minutes must be a whole number from 1 to " +
                                         MaxMinutes.ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                string body = item.Substring(bar + 1).Trim();
                if (body.Length == 0)
                {
                    problems.Add(where + "empty text");
                    continue;
                }
                // Text over MaxText is cut to 500 characters, not reported.
                entries.Add(new Announcement(minutes, body.Length > MaxText ? body.Substring(0, MaxText) : body));
            }
            return new AnnouncementFile(entries, problems);
        }

        /// <summary>The file text for a set of entries, the header always first.</summary>
        public static string Format(IEnumerable<Announcement> entries)
        {
            var builder = new System.Text.StringBuilder(Header).Append('\n');
            foreach (var entry in entries)
            {
                builder.Append("- \"")
                    .Append(entry.Minutes.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(entry.Text.Replace("\"", "'")).Append("\"\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Entries whose repeat time (minutes since the server started) fell inside the slice that just
        /// passed, for a host stepping forward in steps of its own frame time.
        /// </summary>
        public static IReadOnlyList<Announcement> Due(IEnumerable<Announcement> entries,
            double previousSeconds, double nowSeconds)
        {
            // Time standing still or going back returns nothing, and a NaN now fails the test too.
            if (!(nowSeconds > previousSeconds)) return Array.Empty<Announcement>();
            var due = new List<Announcement>();
            foreach (var entry in entries)
            {
                double every = entry.Minutes * 60d;
                // Due when a multiple of the interval was crossed in (previous, now]; with a
                // 5-minute entry, 290 to 310 seconds crosses 300. A long gap still lists each
                // entry only once.
                if (Math.Floor(nowSeconds / every) > Math.Floor(previousSeconds / every)) due.Add(entry);
            }
            return due;
        }
    }
}
