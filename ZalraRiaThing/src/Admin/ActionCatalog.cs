namespace ZalraRia.Thing.Admin {
    /// <summary>
    /// The one place an administrative action is described. Every bit of
    /// Thing's admin surface is built from this list: the remote commands the
    /// host accepts, what its console prints, what a managed client shows.
    /// Nothing else names a verb or decides what one may do, so two copies can
    /// no longer drift apart.
    /// The list is order-sensitive: <see cref="ThingAction"/> travels on the
    /// wire, so entries are matched by name and never by position, but new
    /// actions belong at the end.
    /// </summary>
    public static class ActionCatalog {
        /// <summary>
        /// Positional order after page is others, destructive, vat, delve, gate; a row that only
        /// needs a gate names it, so the flags before it stay false by default.
        /// </summary>
        private static ActionInfo I(ThingAction a, string verb, AdminPage page, bool others = false, bool destructive = false, bool vat = false, bool delve = false, ActionGate gate = ActionGate.None)
            { return new ActionInfo(a, verb, page, others, destructive, vat, delve, gate); }

        /// <summary>The actions, in the order the console lists them.</summary>
        public static System.Collections.Generic.IReadOnlyList<ActionInfo> All { get; } =
            System.Array.AsReadOnly(new[]
            {
                // People and their accounts.
                I(ThingAction.ListPlayers,        "players",      AdminPage.People, false, false),
                I(ThingAction.Kick,               "kick",         AdminPage.People, true,  true),
                I(ThingAction.Ban,                "ban",          AdminPage.People, true,  true),
                I(ThingAction.TempBan,            "tempban",      AdminPage.People, true,  true),
                I(ThingAction.Unban,              "unban",        AdminPage.People, true,  false),
                I(ThingAction.PermitAdd,          "permit",       AdminPage.People, true,  false),
                I(ThingAction.PermitRemove,       "unpermit",     AdminPage.People, true,  false),
                I(ThingAction.TeleportTo,         "goto",         AdminPage.People, true,  false, vat: true),
                I(ThingAction.Bring,              "bring",        AdminPage.People, true,  false, vat: true),
                // These two only reshape remote chat; nothing about the game
                // world moves, which is why they are not destructive.
                I(ThingAction.Mute,               "mute",         AdminPage.People, true,  false),
                I(ThingAction.Unmute,             "unmute",       AdminPage.People, true,  false),
                I(ThingAction.FreezePlayer,       "freeze",       AdminPage.People, true,  false),
                I(ThingAction.UnfreezePlayer,     "unfreeze",     AdminPage.People, true,  false),
                I(ThingAction.Warn,               "warn",         AdminPage.People, true,  false),
                I(ThingAction.AuditView,          "audit",        AdminPage.ModerationLog, false, false),
                I(ThingAction.AdminListView,      "admins",       AdminPage.People, false, false),
                I(ThingAction.AdminListEdit,      "admin",        AdminPage.People, false, false, false, false, ActionGate.AdminListEditable),

                // Broadcast and the world around a dedicated server.
                I(ThingAction.Broadcast,          "say",          AdminPage.Messages,   true,  false),
                I(ThingAction.MessageOfTheDay,    "motd",         AdminPage.Messages,   true,  false),
                I(ThingAction.Announcements,      "announce",     AdminPage.Messages,   true,  false),
                I(ThingAction.Shutdown,           "shutdown",     AdminPage.Messages,   true,  false),
                I(ThingAction.CancelShutdown,     "cancelshutdown", AdminPage.Messages, true,  false),
                I(ThingAction.SaveWorld,          "save",         AdminPage.Messages,   false, false),
                // Whole-world: one pair to hold daylight still and release it.
                I(ThingAction.GlobalTime,         "time",         AdminPage.World, false, false, vat: true),
                I(ThingAction.ReleaseTime,        "resumetime",   AdminPage.World, false, false, vat: true),

                // Repopulating the world is its own kind of change, so it gets
                // its own Page rather than hiding inside "World".
                I(ThingAction.ResetDungeons,      "resetdungeons", AdminPage.Regeneration, false, false, delve: true),
                I(ThingAction.ResetResources,     "resetresources", AdminPage.Regeneration, false, false, delve: true),
                I(ThingAction.RegenerateNature,   "regenerate",   AdminPage.Regeneration, false, false, delve: true),
                I(ThingAction.RegenerationPage,   "regeneration", AdminPage.Regeneration, false, false, delve: true),

                // The world itself, and the decisions only a host makes.
                I(ThingAction.TerrainReset,       "terrain",      AdminPage.World, false, true, vat: true),
                I(ThingAction.RemoveDrops,        "drops",        AdminPage.World, false, true, vat: true),
                I(ThingAction.WardOverride,       "ward",         AdminPage.World, false, false, vat: true, gate: ActionGate.WardOverrideAllowed),
                I(ThingAction.ShowSeed,           "seed",         AdminPage.World, false, false, vat: true),
                I(ThingAction.PoiService,         "poi",          AdminPage.World, false, false),

                // The server's configuration, behind its own gate.
                I(ThingAction.RemoteConfigRead,   "config",       AdminPage.ServerConfig, false, false, gate: ActionGate.RemoteConfigEditing),
                I(ThingAction.RemoteConfigWrite,  "set",          AdminPage.ServerConfig, false, true, gate: ActionGate.RemoteConfigEditing),
                I(ThingAction.HexSpawn,           "hex-spawn",    AdminPage.ModerationLog, false, false),

                // Fine-grained powers for trusted helpers. The verbs and wire ids
                // below are frozen.
                I(ThingAction.PermitListView,     "permitted",    AdminPage.People),
                I(ThingAction.GrantEdit,          "grant",        AdminPage.People),
                I(ThingAction.InventoryView,      "inv-view",     AdminPage.People, true),
                I(ThingAction.InventoryTake,      "inv-take",     AdminPage.People, true),
                I(ThingAction.InventoryDelete,    "inv-delete",   AdminPage.People, true,  true),
            });

        /// <summary>Looked up by <see cref="ThingAction"/>.</summary>
        private static readonly System.Collections.Generic.Dictionary<ThingAction, ActionInfo> byAction =
            System.Linq.Enumerable.ToDictionary(All, i => i.Action);

        /// <summary>Looked up by console verb; the host only ever types lower case.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, ActionInfo> byVerb =
            System.Linq.Enumerable.ToDictionary(All, i => i.Verb, System.StringComparer.Ordinal);

        /// <summary>The entry for an action; every action has exactly one.</summary>
        public static ActionInfo Info(ThingAction action) =>
            byAction.TryGetValue(action, out var a) ? a
                : throw new System.ArgumentException("Unknown action.", nameof(action));

        /// <summary>
        /// The action a console verb names, or null when it names none. Verbs
        /// are fixed root commands, so the lookup is exact, not a prefix.
        /// </summary>
        public static ActionInfo? FromVerb(string verb) =>
            verb != null && byVerb.TryGetValue(verb, out var a) ? a : null;

        /// <summary>
        /// Whether an action is offered. While the separate admin tool is
        /// loaded, the actions it already covers are hidden; otherwise every
        /// action is shown.
        /// </summary>
        public static bool Visible(ThingAction action, bool adminToolLoaded) =>
            !adminToolLoaded || !Info(action).OverlapsAdminTool;
    }
}
