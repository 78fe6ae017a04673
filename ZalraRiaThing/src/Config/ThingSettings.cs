/*
 * Declares every Thing setting as a static field, grouped by config section into nested classes,
 * and gathers them in All, which Find searches by id. The Normalize helpers here are the rules for
 * the Text settings, so values passed through Normalize come out trimmed, deduplicated or capped.
 * Each setting checks its own definition when it is constructed. A bad entry therefore throws
 * while its nested class initializes, the first time any of that class's fields is touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Thing.Admin;
using static ZalraRia.Thing.Config.ThingSetting;

namespace ZalraRia.Thing.Config
{
    public static class ThingSettings
    {
        /// <summary>
        /// Matches on Id case-insensitively after trimming, so " general.audit log days " finds
        /// AuditLogDays; null or no match gives null, and the first match in All wins.
        /// </summary>
        public static ThingSetting Find(string id)
        {
            if (id == null)
            {
                return null;
            }

            var trimmed = id.Trim();
            return All.FirstOrDefault(s => string.Equals(s.Id, trimmed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Packs the five server flags into a ServerRules in the same order it receives them.
        /// </summary>
        public static ServerRules Rules(bool adminListEditable, bool remoteConfigEditing, bool wardOverrideAllowed, bool terrainNonAdminOwnPieces, bool removeDropsForEveryone)
            => new ServerRules(adminListEditable, remoteConfigEditing, wardOverrideAllowed, terrainNonAdminOwnPieces, removeDropsForEveryone);

        public const int MotdMaxLength = 500;

        public const string AnnouncementsFile = "Thing.Announcements.yml";

        /// <summary>
        /// Null becomes empty; the text is trimmed and then cut to its first 500 characters.
        /// </summary>
        private static string NormalizeMotd(string text)
        {
            var trimmed = (text ?? "").Trim();
            return trimmed.Length <= MotdMaxLength ? trimmed : trimmed.Substring(0, MotdMaxLength);
        }

        /// <summary>
        /// Keeps whole numbers from 1 to 120, parsed with the invariant culture, drops duplicates
        /// and sorts largest first: "5, 10,abc,5,200,1" becomes "10,5,1".
        /// </summary>
        public static string NormalizeWarnings(string text)
        {
            // Comparing b to a reverses the natural order, giving descending minutes.
            var unique = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
            foreach (var piece in (text ?? "").Split(','))
            {
                if (int.TryParse(piece.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) && minutes >= 1 && minutes <= 120)
                {
                    unique.Add(minutes);
                }
            }
            return string.Join(",", unique.Select(m => m.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Trims each comma piece, drops empty ones and keeps the first spelling among names that
        /// differ only by case, in their original order: "a, B,,b ,c" becomes "a,B,c".
        /// </summary>
        public static string NormalizeList(string text)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // seen is filled lazily as Join enumerates, and it is created fresh on each call.
            return string.Join(",", (text ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0 && seen.Add(p)));
        }

        private static string NormalizeFileList(string text) => NormalizeList(text);

        /// <summary>
        /// Short aliases for the scopes used in the definitions below.
        /// </summary>
        private const SettingScope Local = SettingScope.Local;
        private const SettingScope Server = SettingScope.ServerAuthoritative;

        /// <summary>
        /// Find checks settings in this order, and a setting left out of this list cannot be found
        /// by Find.
        /// </summary>
        public static IReadOnlyList<ThingSetting> All { get; } = Array.AsReadOnly(new ThingSetting[]
        {
            General.AdminWindowKey,
            General.ConfirmDestructive,
            General.AdminListEditable,
            General.AllowSubAdminDelegation, General.AuditLogDays, General.ShowPlatformIds, General.LockedPlayerSettings,
            Moderation.KickReasonRequired, Moderation.TempBanDefaultHours, Moderation.MuteDefaultMinutes, Moderation.TeleportNeedsTargetConfirmation,
            Communication.MessageOfTheDay, Communication.ShutdownWarnings,
            World.TerrainMaxRadius, World.TerrainNonAdminOwnPieces, World.RemoveDropsRadius, World.RemoveDropsForEveryone, World.GlobalTimeReleaseOnLeave, World.WardOverrideAllowed,
            Remote.Editing, Remote.Scope, Remote.AllowList, Remote.BackupCount,
            Hotkeys.WardOverride, Hotkeys.RemoveDrops,
        });

        /// <summary>
        /// Each nested class holds one section, and its Section constant becomes the first half of
        /// every Id in that class.
        /// </summary>
        public static class General
        {
            public const string Section = "General";

            /// <summary>
            /// Shortcuts must be Local, or the base constructor throws.
            /// </summary>
            public static readonly ThingSetting<string> AdminWindowKey = Shortcut(Section, "Admin Window Key", "", SettingScope.Local,
                "Opens and closes the Thing admin window (admins only; others see a short hint). Empty: none.");

            public static readonly ThingSetting<bool> ConfirmDestructive = Toggle(Section, "Confirm Destructive Actions", true, SettingScope.Local,
                "Asks before kick, ban, terrain reset, remove drops and remote configuration writes.");

            public static readonly ThingSetting<bool> AdminListEditable = Toggle(Section, "Admin List Editable In Game", false, Server,
                "Lets existing admins add and remove admins in game. Off: adminlist.txt is changed only on the server.");

            public static readonly ThingSetting<bool> AllowSubAdminDelegation = Toggle(Section, "Allow Sub-Admin Delegation", true, Server,
                "Allows the server host or current admin to delegate all non-destructive permissions to online players as sub-admin.");

            /// <summary>
            /// The default of 30 lies within 1 to 365, so it passes the constructor's default
            /// check.
            /// </summary>
            public static readonly ThingSetting<int> AuditLogDays = Integer(Section, "Audit Log Days", 30, 1, 365, Server,
                "Days the audit log keeps its daily files.");

            public static readonly ThingSetting<bool> ShowPlatformIds = Toggle(Section, "Show Platform IDs", true, Server,
                "Shows platform IDs in the player list (to admins only either way).");

            /// <summary>
            /// Stored as a normalized comma list; NormalizeList does not check that the names are
            /// real or Local setting ids.
            /// </summary>
            public static readonly ThingSetting<string> LockedPlayerSettings = Text(Section, "Locked Player Settings", "", Server,
                "Comma list of Local Thing settings (Section.Key) every player uses with the server's value.", NormalizeList);
        }

        public static class Moderation
        {
            public const string Section = "Moderation";

            public static readonly ThingSetting<bool> KickReasonRequired = Toggle(Section, "Kick Reason Required", false, Server,
                "Kicks, bans and warnings need a reason.");

            public static readonly ThingSetting<int> TempBanDefaultHours = Integer(Section, "Temp Ban Default Hours", 24, 1, 8760, Server,
                "Length of a temporary ban when the admin gives none.");

            public static readonly ThingSetting<int> MuteDefaultMinutes = Integer(Section, "Mute Default Minutes", 30, 1, 10080, Server,
                "Length of a mute when the admin gives none.");

            public static readonly ThingSetting<bool> TeleportNeedsTargetConfirmation = Toggle(Section, "Teleport Requires Confirmation By Target", false, Server,
                "A player brought to an admin must accept first.");
        }

        public static class Communication
        {
            public const string Section = "Communication";

            /// <summary>
            /// NormalizeMotd trims and caps at MotdMaxLength, so the empty default is unchanged and
            /// passes the default check.
            /// </summary>
            public static readonly ThingSetting<string> MessageOfTheDay = Text(Section, "Message Of The Day", "", Server,
                "Shown to each player on joining; empty for none (up to 500 characters, sent as written).", NormalizeMotd);

            /// <summary>
            /// The default is already in NormalizeWarnings form, unique and descending; writing
            /// "1,5,10" here would throw when Communication initializes.
            /// </summary>
            public static readonly ThingSetting<string> ShutdownWarnings = Text(Section, "Shutdown Warning Minutes", "10,5,1", Server,
                "Minutes before a shutdown at which everyone is warned (comma list, 1 to 120).", NormalizeWarnings);
        }

        public static class World
        {
            public const string Section = "World Administration";

            /// <summary>
            /// The default equals the maximum, so the largest allowed radius is also the starting
            /// one.
            /// </summary>
            public static readonly ThingSetting<int> TerrainMaxRadius = Integer(Section, "Terrain Reset Max Radius", 50, 1, 50, Server, "Largest terrain reset radius in meters.");

            public static readonly ThingSetting<bool> TerrainNonAdminOwnPieces = Toggle(Section, "Terrain Reset Non-Admin Own Pieces", true, Server,
                "Non-admins may reset terrain around their own pieces only.");

            /// <summary>
            /// With a range of 5 to 100, a value of 2 normalizes to 5 and 250 normalizes to 100.
            /// </summary>
            public static readonly ThingSetting<int> RemoveDropsRadius = Integer(Section, "Remove Drops Radius", 50, 5, 100, Server, "Radius in meters of remove drops.");

            public static readonly ThingSetting<bool> RemoveDropsForEveryone = Toggle(Section, "Remove Drops For Everyone", false, Server,
                "Every player may remove loose drops around themselves. Off: admins only.");

            public static readonly ThingSetting<bool> GlobalTimeReleaseOnLeave = Toggle(Section, "Global Time Release On Leave", true, Server,
                "A frozen global time is released when the admin who set it leaves or loses admin rights.");

            public static readonly ThingSetting<bool> WardOverrideAllowed = Toggle(Section, "Ward Override Allowed", true, Server,
                "Confirmed admins may bypass ward protection for their own character for the session.");
        }

        public static class Remote
        {
            public const string Section = "Remote Configuration";

            public static readonly ThingSetting<bool> Editing = Toggle(Section, "Remote Config Editing", true, Server,
                "Admins may read and edit server configuration from inside the game.");

            /// <summary>
            /// Its Choices are the RemoteConfigScope member names, and an undefined value
            /// normalizes to CyribexOnly.
            /// </summary>
            public static readonly ThingSetting<RemoteConfigScope> Scope = Choice(Section, "Remote Config Scope", RemoteConfigScope.CyribexOnly, Server,
                "Files the remote editor may open: Cyribex files only, those plus the allow list, or every config file.");

            /// <summary>
            /// NormalizeFileList delegates to NormalizeList, so file names are trimmed and
            /// deduplicated case-insensitively.
            /// </summary>
            public static readonly ThingSetting<string> AllowList = Text(Section, "Remote Config Allow List", "", Server,
                "Comma list of other file names in BepInEx/config the remote editor may open.", NormalizeFileList);

            /// <summary>
            /// Zero lies inside the range, unlike the other counts here.
            /// </summary>
            public static readonly ThingSetting<int> BackupCount = Integer(Section, "Remote Backup Count", 10, 0, 100, Server, "Backups kept per file before remote writes.");
        }

        public static class Hotkeys
        {
            public const string Section = "Hotkeys";

            /// <summary>
            /// An empty default means no key is set; Shortcut trims whatever is stored.
            /// </summary>
            public static readonly ThingSetting<string> WardOverride = Shortcut(Section, "Ward Override Key", "", SettingScope.Local,
                "Optional key that turns the ward override on or off. Admins only.");

            public static readonly ThingSetting<string> RemoveDrops = Shortcut(Section, "Remove Drops Key", "", SettingScope.Local,
                "Optional key that previews the dropped items within Remove Drops Radius around you; run thing drops confirm to remove them. Admins only.");
        }
    }
}
