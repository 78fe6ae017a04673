/*
 * Holds the decision rules for world admin actions: terrain reset radius and permission, which
 * drops get removed, time-of-day math and parsing, and two small mutable trackers.
 * TerrainReset.Decide weighs an AdminCheck verdict against a TerrainArea built from PieceFootprint
 * values. TimeOfDay turns text into a day fraction, and turns a fraction into a world time or an
 * HH:MM string. GlobalTimeState records who froze time so a caller can release it when that admin
 * leaves. WardOverrideGrants keeps a set of ids that a caller prunes with its own online-admin
 * test.
 */
namespace ZalraRia.Thing.WorldAdmin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using ZalraRia.Thing;
    using ZalraRia.Thing.Admin;

    // Footprint metadata for a building piece and its creator.
    public readonly struct PieceFootprint
    {
        public PieceFootprint(float x, float z, float extent, long creator)
        {
            // A negative extent is clamped to zero so it cannot shrink the reach in Overlaps.
            X = x; Z = z; Extent = Math.Max(0f, extent); Creator = creator;
        }
        public float X { get; } public float Z { get; }
        public float Extent { get; }
        public long Creator { get; }

        // Circle intersection: distance <= request radius + piece extent.
        public bool Overlaps(float centerX, float centerZ, float radius)
        {
            float dx = X - centerX, dz = Z - centerZ, reach = radius + Extent;
            // Example: a piece at (3,4) with extent 1, checked against center (0,0) and radius 4,
            // lies 5 away with reach 5, so it overlaps.
            return dx * dx + dz * dz <= reach * reach;
        }
    }

    // A complete terrain grid and its overlapping-piece result. Complete=false is
    // not an empty answer.
    public sealed class TerrainArea
    {
        public TerrainArea(bool complete, IReadOnlyList<PieceFootprint> pieces)
        {
            Complete = complete;
            Pieces = pieces ?? Array.Empty<PieceFootprint>();
        }
        public bool Complete { get; }
        public IReadOnlyList<PieceFootprint> Pieces { get; }
    }

    public static class TerrainReset
    {
        public static int Radius(float requested, int serverMaximum)
        {
            int maximum = Math.Max(1, serverMaximum);
            if (float.IsNaN(requested) || float.IsInfinity(requested)) return 1;
            // Rounds half away from zero and clamps to 1 through max(1, serverMaximum): 2.5 gives
            // 3, 40 with maximum 16 gives 16, and NaN gives 1.
            return (int)Math.Min(maximum, Math.Max(1d, Math.Round(requested, MidpointRounding.AwayFromZero)));
        }

        public static TerrainOutcome Decide(Verdict verdict, long requester, float centerX, float centerZ,
            int radius, TerrainArea area)
        {
            // The order matters: a non-admin is refused before completeness is looked at, and an
            // incomplete scan is refused even for Verdict.Allowed.
            if (!AdminCheck.Permits(verdict)) return TerrainOutcome.RefusedNotAdmin;
            if (area == null || !area.Complete) return TerrainOutcome.RefusedIncomplete;
            if (verdict == Verdict.Allowed) return TerrainOutcome.Proceed;
            // Other verdicts that AdminCheck permits may not touch foreign pieces, and a creator
            // of 0 always counts as foreign, even when requester is 0.
            bool foreign = area.Pieces.Any(piece => piece.Overlaps(centerX, centerZ, radius) &&
                (piece.Creator == 0 || piece.Creator != requester));
            return foreign ? TerrainOutcome.RefusedOtherPieces : TerrainOutcome.Proceed;
        }
    }

    public static class DropRules
    {
        public static bool Removes(DropKind kind, float distance, float radius)
        {
            // Only loose items within the radius, edge included, are removed; a NaN distance or
            // radius yields false.
            return kind == DropKind.LooseItem && !float.IsNaN(distance) && distance >= 0 &&
                distance <= radius;
        }
    }

    public static class TimeOfDay
    {
        public static double? AtCurrentDay(double seconds, double dayLength, double fraction)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 ||
                double.IsNaN(dayLength) || double.IsInfinity(dayLength) || dayLength <= 0 ||
                double.IsNaN(fraction) || double.IsInfinity(fraction) || fraction < 0 || fraction >= 1)
                return null;
            // Start of the current day plus the fraction: seconds 2500, day length 1200 and
            // fraction 0.5 give 2400 + 600 = 3000, while fraction 0 gives 2400, earlier than the
            // input.
            double value = Math.Floor(seconds / dayLength) * dayLength + fraction * dayLength;
            // Results above a fixed upper bound come back as null.
            return double.IsInfinity(value) || value > 3.15537897599E11 ? (double?)null : value;
        }

        public static double? Parse(string text)
        {
            string value = (text ?? "").Trim();
            switch (value.ToLowerInvariant())
            {
                case "midnight": return 0;
                case "sunrise": return .25;
                case "noon": return .5;
                case "sunset": return .75;
            }
            string[] parts = value.Split(':');
            // Accepts only H:MM or HH:MM, and NumberStyles.None then rejects signs and spaces
            // inside the parts.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[0].Length > 2 || parts[1].Length != 2)
                return null;
            int hour, minute;
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out hour) ||
                !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minute)) return null;
            // 6:30 becomes 390 / 1440, about 0.2708.
            return hour > 23 || minute > 59 ? (double?)null : (hour * 60 + minute) / 1440.0;
        }

        public static string Format(double fraction)
        {
            // Only the fractional part is used, so -0.25 formats as 18:00; rounding up to 1440
            // wraps to 00:00, and NaN also formats as 00:00.
            int minute = (int)Math.Round((double.IsNaN(fraction) ? 0 : fraction - Math.Floor(fraction)) * 1440) % 1440;
            return (minute / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minute % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }

    // Observed global time state and the admin who set it.
    public sealed class GlobalTimeState
    {
        public string SetBy { get; private set; } = "";
        public double Fraction { get; private set; }
        public bool Frozen { get; private set; }

        public void Apply(string adminId, double fraction, bool freeze)
        {
            SetBy = (adminId ?? "").Trim();
            Fraction = fraction;
            Frozen = freeze;
        }

        public bool ShouldRelease(Func<string, bool> online, Func<string, bool> isAdmin, bool releaseOnLeave)
        {
            // Short-circuits: the callbacks run only for a frozen state with a recorded setter,
            // and isAdmin runs only when that setter is online.
            return Frozen && releaseOnLeave && SetBy.Length > 0 && (!online(SetBy) || !isAdmin(SetBy));
        }

        public bool Release()
        {
            // Leaves SetBy and Fraction unchanged and reports whether the frozen flag changed.
            if (!Frozen) return false;
            Frozen = false;
            return true;
        }
    }

    public sealed class WardOverrideGrants
    {
        readonly HashSet<string> granted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Ids are trimmed and null becomes the empty string; Grant and Revoke return whether the
        /// set changed.
        /// </summary>
        public bool Grant(string id) { return granted.Add((id ?? "").Trim()); }

        public bool Revoke(string id) { return granted.Remove((id ?? "").Trim()); }

        public bool Has(string id) { return granted.Contains((id ?? "").Trim()); }

        public IReadOnlyList<string> Prune(Func<string, bool> stillOnlineAdmin)
        {
            // ToArray collects the stale ids before removal, so the set is not modified while it
            // is being enumerated; they are returned in ordinal order.
            string[] stale = granted.Where(id => !stillOnlineAdmin(id)).OrderBy(id => id, StringComparer.Ordinal).ToArray();
            foreach (string id in stale) granted.Remove(id);
            return stale;
        }

        public void Clear() { granted.Clear(); }
    }
}
