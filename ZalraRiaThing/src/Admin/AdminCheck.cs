namespace ZalraRia.Thing.Admin {
    /// <summary>What is known about whoever asks for one action.</summary>
    public readonly struct RequestFacts {
        /// <param name="requesterIsAdmin">
        /// The requester may act on their own behalf, not only behind the wall:
        /// the local host, or a friend of their server.
        /// </param>
        /// <param name="mischiefGranted">
        /// Can only matter for <see cref="ThingAction.PoiService"/>.
        /// </param>
        /// <param name="granted">
        /// What the requester's own credential grants on top of being an
        /// admin (<see cref="AdminRight"/>). The action's gates still hold;
        /// this only widens who may pass them.
        /// </param>
        public RequestFacts(ThingRole role, bool fromLocalAuthority, bool requesterIsAdmin, bool delvePresent, bool mischiefGranted = false, AdminRight granted = AdminRight.None) {
            // Every fact is stored exactly as given; no combination is rejected here, so Decide
            // must cope with any mix, such as an admin who is a Client.
            Role = role;
            FromLocalAuthority = fromLocalAuthority;
            RequesterIsAdmin = requesterIsAdmin;
            DelvePresent = delvePresent;
            MischiefGranted = mischiefGranted;
            Granted = granted;
        }

        public ThingRole Role { get; }
        public bool FromLocalAuthority { get; }
        public bool RequesterIsAdmin { get; }
        public bool DelvePresent { get; }
        public bool MischiefGranted { get; }
        public AdminRight Granted { get; }
    }

    /// <summary>The host's own choices that open or close actions.</summary>
    public readonly struct ServerRules {
        /// <summary>
        /// Positional and all bool: swapping two arguments still compiles, so callers should pass
        /// them by name.
        /// </summary>
        public ServerRules(bool adminListEditable, bool remoteConfigEditing, bool wardOverrideAllowed, bool terrainNonAdminOwnPieces, bool removeDropsForEveryone) {
            AdminListEditable = adminListEditable;
            RemoteConfigEditing = remoteConfigEditing;
            WardOverrideAllowed = wardOverrideAllowed;
            TerrainNonAdminOwnPieces = terrainNonAdminOwnPieces;
            RemoveDropsForEveryone = removeDropsForEveryone;
        }

        public bool AdminListEditable { get; }
        public bool RemoteConfigEditing { get; }
        public bool WardOverrideAllowed { get; }
        public bool TerrainNonAdminOwnPieces { get; }
        public bool RemoveDropsForEveryone { get; }

        /// <summary>A copy with the given rules changed and the rest kept.</summary>
        public ServerRules With(bool? adminListEditable = null, bool? remoteConfigEditing = null, bool? wardOverrideAllowed = null, bool? terrainNonAdminOwnPieces = null, bool? removeDropsForEveryone = null) =>
            new ServerRules(
                adminListEditable ?? AdminListEditable,
                remoteConfigEditing ?? RemoteConfigEditing,
                wardOverrideAllowed ?? WardOverrideAllowed,
                terrainNonAdminOwnPieces ?? TerrainNonAdminOwnPieces,
                removeDropsForEveryone ?? RemoveDropsForEveryone);

        /// <summary>Whether a gate is open; an unknown gate never is.</summary>
        public bool Allows(ActionGate gate) => gate switch {
            ActionGate.None                => true,
            ActionGate.AdminListEditable   => AdminListEditable,
            ActionGate.RemoteConfigEditing => RemoteConfigEditing,
            ActionGate.WardOverrideAllowed => WardOverrideAllowed,
            _ => false,
        };

        /// <summary>
        /// Out of the box the admin list is locked and drops stay admin-only, while remote config,
        /// ward override and own-piece terrain are open.
        /// </summary>
        public static ServerRules Defaults { get; } = new ServerRules(false, true, true, true, false);
    }

    /// <summary>
    /// Every refusal one remote admin request can end in, as one decision
    /// instead of one per action.
    /// </summary>
    public static class AdminCheck {
        /// <summary>
        /// Order is fixed: the role and Delve checks refuse even the local host, then the server's
        /// gates, then admin status, then credential grants, then the per-action exceptions. Moving
        /// a check changes which refusal a request gets.
        /// </summary>
        public static Verdict Decide(ThingAction action, RequestFacts facts, ServerRules rules) {
            var info = ActionCatalog.Info(action);
            if (info.TargetsOthers && facts.Role == ThingRole.Client) return Verdict.NoOtherPlayers;
            if (info.NeedsDelve && !facts.DelvePresent) return Verdict.NeedsDelve;
            if (!rules.Allows(info.Gate)
                // The local host may still read and change its own
                // configuration while the gate is shut.
                && !(facts.FromLocalAuthority && action is ThingAction.RemoteConfigRead or ThingAction.RemoteConfigWrite))
                return Verdict.DisabledByServer;
            // Passing here still means every earlier check held, so an admin or the local host
            // never gets past a missing Delve or a Client role.
            if (facts.FromLocalAuthority || facts.RequesterIsAdmin) return Verdict.Allowed;
            // A credential grant comes after the admin check; the per-action
            // exceptions for everyone else come last.
            if (AdminPermissions.Covers(facts.Granted, action)) return Verdict.Allowed;
            // Reached only by a requester who is neither admin, local authority nor covered by a
            // grant.
            switch (action) {
                // The body must narrow to the requester's own pieces; Permits alone does not
                // enforce that.
                case ThingAction.TerrainReset when rules.TerrainNonAdminOwnPieces:
                    return Verdict.AllowedOwnPiecesOnly;
                case ThingAction.RemoveDrops when rules.RemoveDropsForEveryone:
                    return Verdict.Allowed;
                // A mischief grant opens only the point-of-interest service, and
                // only once every other route has been tried.
                case ThingAction.PoiService when facts.MischiefGranted:
                    return Verdict.Allowed;
                default:
                    return Verdict.NotAdmin;
            }
        }

        /// <summary>
        /// Whether this verdict lets the action run. The one distinction that
        /// matters is <see cref="Verdict.AllowedOwnPiecesOnly"/>, which the body
        /// sees and narrows; this says only whether to proceed at all.
        /// </summary>
        public static bool Permits(Verdict verdict) =>
            verdict == Verdict.Allowed || verdict == Verdict.AllowedOwnPiecesOnly;

        /// <summary>
        /// The translation key for a refusal, in one place so every surface
        /// reads "not for you" the same way. Throws for an allowed verdict,
        /// which has nothing to refuse with.
        /// </summary>
        public static string TextKey(Verdict verdict) => verdict switch {
            Verdict.NotAdmin            => "refused_not_admin",
            Verdict.NoOtherPlayers      => "refused_no_other_players",
            Verdict.NeedsDelve          => "refused_needs_delve",
            Verdict.DisabledByServer    => "refused_disabled_by_server",
            Verdict.ProductOff          => "refused_product_off",
            Verdict.NeedsRelay          => "refused_needs_relay",
            _ => throw new System.ArgumentException("Allowed verdicts have no refusal text.", nameof(verdict)),
        };
    }
}
