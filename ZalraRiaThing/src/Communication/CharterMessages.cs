using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Communication
{
    /// <summary>
    /// Pure rules for the charter's message-of-the-day file and the restart countdown.
    /// No game or Discord types, so the same rules can be tested on their own and stay in
    /// agreement with the charter.
    /// </summary>
    public static class MessageOfTheDay
    {
        /// <summary>
        /// The message to greet a joining player with: the file's text trimmed of surrounding
        /// space, and null when nothing is left.
        /// </summary>
        public static string ForJoin(string text)
        {
            string t = (text ?? "").Trim();
            // Null and whitespace-only text both give null, so callers test for null and not for
            // empty.
            return t.Length == 0 ? null : t;
        }
    }

    /// <summary>
    /// What a countdown announcement says after the number: a countdown has started, a minute
    /// mark passed, or it has run out.
    /// </summary>
    public enum CountdownEventKind
    {
        Start,
        Warn,
        Save
    }

    /// <summary>
    /// One moment the countdown decided something ought to be said. <see cref="MinutesLeft"/> is
    /// zero for <see cref="CountdownEventKind.Save"/>.
    /// </summary>
    public readonly struct CountdownEvent
    {
        public CountdownEvent(CountdownEventKind kind, int minutesLeft)
        {
            Kind = kind;
            MinutesLeft = minutesLeft;
        }

        public CountdownEventKind Kind { get; }
        public int MinutesLeft { get; }

        /// <summary>
        /// "save", or the kind in lower case followed by the minutes left.
        /// </summary>
        public override string ToString() => Kind == CountdownEventKind.Save
            ? "save"
            : Kind.ToString().ToLowerInvariant() + " " +
              MinutesLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The restart countdown as plain arithmetic. It holds no clock, work, or identity of its
    /// own: a host asks how many seconds are left, whenever it likes, with whatever clock it
    /// already has, and acts on what <see cref="Tick"/> reports.
    /// </summary>
    public sealed class ShutdownCountdown
    {
        /// <summary>Longest accepted countdown, in minutes.</summary>
        public const int MaxMinutes = 120;

        private readonly List<int> pending = new List<int>();
        private double endSeconds;

        /// <summary>True while a countdown is running.</summary>
        public bool Running { get; private set; }

        /// <summary>Seconds left, for reporting; zero when nothing is running.</summary>
        public double SecondsLeft(double nowSeconds)
        {
            return Running ? Math.Max(0, endSeconds - nowSeconds) : 0;
        }

        /// <summary>
        /// Starts a countdown and says it has done so. Any countdown running is replaced.
        /// </summary>
        /// <exception cref="ArgumentException">The number of minutes is outside 1 to <see cref="MaxMinutes"/>.</exception>
        public CountdownEvent Start(int totalMinutes, IEnumerable<int> warningMinutes, double nowSeconds)
        {
            if (totalMinutes < 1 || totalMinutes > MaxMinutes)
                throw new ArgumentException("Expected 1 to " + MaxMinutes + " minutes.", nameof(totalMinutes));
            pending.Clear();
            // Warnings are kept only from 1 to totalMinutes-1 and are deduplicated; they are
            // sorted largest first so Tick can look at the head alone.
            pending.AddRange((warningMinutes ?? System.Linq.Enumerable.Empty<int>())
                .Where(m => m >= 1 && m < totalMinutes)
                .Distinct()
                .OrderByDescending(m => m));
            // The end time is fixed at the start; Tick only measures against it and never counts
            // down.
            endSeconds = nowSeconds + totalMinutes * 60d;
            Running = true;
            return new CountdownEvent(CountdownEventKind.Start, totalMinutes);
        }

        /// <summary>
        /// Collects what is due. The host may be ticking at any rate, so nothing is skipped:
        /// marks already passed are reported all together, and the countdown ends exactly once.
        /// </summary>
        public IReadOnlyList<CountdownEvent> Tick(double nowSeconds)
        {
            if (!Running) return Array.Empty<CountdownEvent>();
            var events = new List<CountdownEvent>();
            double left = endSeconds - nowSeconds;
            // A warning fires once left is at or below its mark, e.g. 5 minutes at 300 seconds
            // left; marks passed within one gap all come out together, largest first.
            while (pending.Count > 0 && pending[0] * 60d >= left)
            {
                events.Add(new CountdownEvent(CountdownEventKind.Warn, pending[0]));
                pending.RemoveAt(0);
            }
            // Checked after the warnings, so a late tick lists any remaining warnings before the
            // single Save; clearing Running stops it ever being listed again.
            if (left <= 0)
            {
                events.Add(new CountdownEvent(CountdownEventKind.Save, 0));
                Running = false;
                pending.Clear();
            }
            return events;
        }

        /// <summary>Stops a running countdown. False when nothing was running, which callers may want to say.</summary>
        public bool Cancel()
        {
            if (!Running) return false;
            Running = false;
            pending.Clear();
            return true;
        }
    }
}
