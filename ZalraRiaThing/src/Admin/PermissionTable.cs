/*
 * Keeps, per world id, a map from platform id to the set of admin rights that player holds, and
 * turns it to and from tab-separated text. Remember enrols a player with no rights, Change sets or
 * clears one right at a time, Forget drops the line, and Get answers None for anything absent.
 * Save writes worlds in numeric order and ids in ordinal order, so the same table always gives the
 * same text; Load reads it back, skipping and counting lines it cannot use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalraRia.Thing.Admin {
    /// <summary>
    /// Which players hold which admin powers, per world. A fresh world holds
    /// nobody, and a world id of zero never holds anything.
    /// </summary>
    public sealed class PermissionTable {
        private const string Header = "# Thing player permissions (server-owned; world id, platform id, rights)";
        /// <summary>
        /// Inner maps are only created through Rows, so ids compare ordinally and case-sensitively.
        /// </summary>
        private readonly Dictionary<long, Dictionary<string, AdminRight>> worlds = new Dictionary<long, Dictionary<string, AdminRight>>();

        public AdminRight Get(long world, string platform) =>
            world != 0 && worlds.TryGetValue(world, out var rows)
                && rows.TryGetValue(platform ?? "", out var bits) ? bits : AdminRight.None;

        /// <summary>Ids with a line, for the host's roster (enrolment-order insensitive).</summary>
        public IReadOnlyList<string> Ids(long world) =>
            world != 0 && worlds.TryGetValue(world, out var r)
                ? r.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();

        public bool Remember(long world, string platform) {
            if (!Key(world, platform)) return false;
            var rows = Rows(world);
            if (rows.ContainsKey(platform)) return false;
            rows[platform] = AdminRight.None;
            return true;
        }

        public bool Forget(long world, string platform) =>
            world != 0 && !string.IsNullOrEmpty(platform) && worlds.TryGetValue(world, out var rows) && rows.Remove(platform);

        /// <summary>Toggles one bit; false when the identity or bit is invalid.</summary>
        public bool Change(long world, string platform, AdminRight bit, bool on) {
            // Exactly one known bit is accepted: x & (x - 1) is zero only when a single bit is
            // set, so a combined set is refused, and a bit outside All fails the last test.
            if (!Key(world, platform) || bit == AdminRight.None || ((int)bit & ((int)bit - 1)) != 0 || ((int)AdminRight.All & (int)bit) == 0) return false;
            var rows = Rows(world);
            rows.TryGetValue(platform, out var current);
            var next = on ? current | bit : current & ~bit;
            // A change that leaves an existing line as it was reports false; for a player with no
            // line, even clearing a bit adds one holding None.
            if (next == current && rows.ContainsKey(platform)) return false;
            rows[platform] = next;
            return true;
        }

        public string Save() {
            var text = new StringBuilder(Header).Append('\n');
            foreach (var world in worlds.Keys.OrderBy(id => id))
                foreach (var pair in worlds[world].OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    text.Append(world.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(pair.Key).Append('\t')
                        .Append(AdminPermissions.Format(pair.Value)).Append('\n');
            return text.ToString();
        }

        public static PermissionTable Load(string? text, out int skipped) {
            var table = new PermissionTable();
            skipped = 0;
            foreach (var raw in (text ?? "").Split('\n')) {
                var line = raw.TrimEnd('\r');
                // Blank lines and any line starting with # (the header included) are passed over
                // without counting as skipped.
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var parts = line.Split('\t');
                // A line needs exactly three tab fields, a nonzero world, a valid platform id and
                // a parseable rights list; an empty list reads as None, and a later line for the
                // same world and id replaces an earlier one.
                if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var world) || world == 0
                    || !Moderation.GameListIdentity.Valid(parts[1]) || !AdminPermissions.TryParseSet(parts[2], out var bits))
                    skipped += 1;
                else
                    table.Rows(world)[parts[1]] = bits;
            }
            return table;
        }

        // A zero world is no session, and a malformed platform id is not a
        // game player's either: neither is ever stored.
        private static bool Key(long world, string platform) =>
            world != 0 && Moderation.GameListIdentity.Valid(platform);

        private Dictionary<string, AdminRight> Rows(long world) {
            if (!worlds.TryGetValue(world, out var rows))
                worlds[world] = rows = new Dictionary<string, AdminRight>(StringComparer.Ordinal);
            return rows;
        }
    }
}
