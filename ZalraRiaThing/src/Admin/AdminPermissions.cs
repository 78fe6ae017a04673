using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Thing.Admin {
    /// <summary>
    /// Part of the admin wall behind credentials: a person holds a SET of
    /// powers and their credential carries them. The grant widens who may
    /// CALL an action; the action's own gates still decide independently.
    /// <see cref="Covers"/> is the one place a held set is evaluated.
    /// </summary>
    public static class AdminPermissions {
        /// <summary>Negotiated product identity for the credential wire and layout.</summary>
        public const string CapabilityId = "cyribex.thing.admin_permission";
        /// <summary>
        /// Travels with CapabilityId; a change in the credential wire or layout belongs here.
        /// </summary>
        public static readonly Version CapabilityVersion = new Version(1, 0);

        /// <summary>The power one action needs. <see cref="AdminRight.None"/> means
        /// no power opens it; only the admin gate does.</summary>
        public static AdminRight For(ThingAction action) => action switch {
            ThingAction.TeleportTo or ThingAction.Bring => AdminRight.Teleport,
            ThingAction.FreezePlayer or ThingAction.UnfreezePlayer => AdminRight.Freeze,
            ThingAction.InventoryView or ThingAction.InventoryTake
                or ThingAction.InventoryDelete => AdminRight.Inventory,
            ThingAction.GlobalTime or ThingAction.ReleaseTime
                or ThingAction.TerrainReset or ThingAction.RemoveDrops
                or ThingAction.ShowSeed => AdminRight.World,
            ThingAction.WardOverride => AdminRight.Ward,
            ThingAction.HexSpawn => AdminRight.Spawn,
            _ => AdminRight.None,
        };

        /// <summary>Whether a held set permits one action. On top of the powers a
        /// set names, <see cref="AdminRight.SubAdmin"/> covers a fixed list of
        /// day-to-day actions.</summary>
        public static bool Covers(AdminRight held, ThingAction action) =>
            ((held & AdminRight.SubAdmin) != 0 && action is
                ThingAction.ListPlayers or ThingAction.TeleportTo or ThingAction.Bring
                or ThingAction.Mute or ThingAction.Unmute
                or ThingAction.FreezePlayer or ThingAction.UnfreezePlayer
                or ThingAction.Warn or ThingAction.AuditView or ThingAction.AdminListView
                or ThingAction.Broadcast or ThingAction.MessageOfTheDay
                or ThingAction.Announcements
                or ThingAction.CancelShutdown or ThingAction.SaveWorld
                or ThingAction.GlobalTime or ThingAction.ReleaseTime
                or ThingAction.RegenerationPage
                or ThingAction.WardOverride or ThingAction.ShowSeed
                or ThingAction.PoiService or ThingAction.RemoteConfigRead
                or ThingAction.HexSpawn
                or ThingAction.PermitListView or ThingAction.GrantEdit
                or ThingAction.InventoryView)
            || (For(action) is { } r && r != AdminRight.None && (held & r) == r);

        /// <summary>
        /// Case and surrounding space are ignored, so " Teleport " parses as Teleport; null counts
        /// as empty and fails. "admin" is not a bit name; full admin exists only on the wire line.
        /// </summary>
        public static bool TryBit(string name, out AdminRight bit) {
            switch ((name ?? "").Trim().ToLowerInvariant()) {
                case "world": bit = AdminRight.World; return true;
                case "spawn": bit = AdminRight.Spawn; return true;
                case "teleport": bit = AdminRight.Teleport; return true;
                case "freeze": bit = AdminRight.Freeze; return true;
                case "inventory": bit = AdminRight.Inventory; return true;
                case "ward": bit = AdminRight.Ward; return true;
                case "subadmin": bit = AdminRight.SubAdmin; return true;
                default: bit = AdminRight.None; return false;
            }
        }

        /// <summary>
        /// Words come out in a fixed order whatever order they were parsed in, and None gives an
        /// empty string, which TryParseSet reads back as None.
        /// </summary>
        public static string Format(AdminRight set) {
            var words = new List<string>();
            if ((set & AdminRight.World) != 0) words.Add("world");
            if ((set & AdminRight.Spawn) != 0) words.Add("spawn");
            if ((set & AdminRight.Teleport) != 0) words.Add("teleport");
            if ((set & AdminRight.Freeze) != 0) words.Add("freeze");
            if ((set & AdminRight.Inventory) != 0) words.Add("inventory");
            if ((set & AdminRight.Ward) != 0) words.Add("ward");
            if ((set & AdminRight.SubAdmin) != 0) words.Add("subadmin");
            return string.Join(",", words);
        }

        /// <summary>
        /// All or nothing: one unknown word empties the set and fails. Empty or whitespace text is
        /// a valid empty set. Duplicates are harmless, since OR repeats nothing.
        /// </summary>
        public static bool TryParseSet(string? text, out AdminRight set) {
            set = AdminRight.None;
            if (string.IsNullOrWhiteSpace(text)) return true;
            foreach (var part in text!.Split(','))
                if (!TryBit(part, out var bit)) { set = AdminRight.None; return false; }
                else set |= bit;
            return true;
        }

        /// <summary>Wire line: "GRANTS\tadmin" for full admin, "GRANTS\t&lt;words&gt;" else.</summary>
        public static string Wire(bool fullAdmin, AdminRight set) =>
            fullAdmin ? "GRANTS" + "\t" + "admin" : "GRANTS" + "\t" + Format(set);

        /// <summary>
        /// Prefix matching is ordinal, so "grants" in lower case is rejected.
        /// </summary>
        public static bool TryWire(string? line, out bool fullAdmin, out AdminRight set) {
            fullAdmin = false;
            set = AdminRight.None;
            if (line == null || !line.StartsWith("GRANTS" + "\t", StringComparison.Ordinal)) return false;
            // 7 is the length of "GRANTS" plus its tab.
            var body = line.Substring(7);
            // Full admin also fills the set with All, so a caller that only reads the set still
            // sees every power.
            if (body == "admin") { fullAdmin = true; set = AdminRight.All; return true; }
            return TryParseSet(body, out set);
        }
    }
}
