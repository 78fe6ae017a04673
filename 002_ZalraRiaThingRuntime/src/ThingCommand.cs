using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Moderation;
using Jotunn.Entities;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// Console entry for the "thing" command. Run serves the local console, and Execute does the work,
/// so host-side callers can reuse it with their own actor and flags.
/// </summary>
public sealed class ThingCommand : ConsoleCommand
{
    public override string Name => "thing";

    public override string Help =>
        "Thing server administration: help, status, kick, ban, tempban, unban, warn, mute, unmute, "
        + "freeze <player>, unfreeze <player>, say, saytop, shutdown, cancelshutdown, save, "
        + "permitted [offset], permit <platform id>, unpermit <platform id>, "
        + "admins [offset], admin add|remove <platform id>, grant self, grant self remove, "
        + "grant <platform id> <world|spawn|teleport|freeze|inventory|ward|subadmin> <on|off>, "
        + "seed, time <HH:mm|preset> [freeze], resumetime, ward [on|off], terrain <radius>, "
        + "terrain confirm, terrain cancel, drops, drops confirm, drops cancel, "
        + "pickup <1-10|reset>, regenerate nature, resetresources.";

    public override void Run(string[] args)
    {
        // The first handler that claims the arguments ends the command, so these run in this order
        // and the rest of Run is skipped.
        if (ThingTeleportCommands.Run(args) || ThingTerrainCommands.Run(args, false) || ThingDropCommands.Run(args, false) || ThingWard.Run(args) || ThingPickup.Run(args))
        {
            return;
        }

        ZNet net = ZNet.instance;
        ParsedCommand parsed = CommandParser.Parse(args);
        // Only the seed verb is checked against the Commands module here, before anything is
        // forwarded.
        if (parsed.Kind == CommandKind.Verb && parsed.Action == ThingAction.Seed && !ThingModules.Active(Integration.ThingModule.Commands))
        {
            /// <remarks>Explicit, not silence: a player who typed thing should hear that the module is off here.</remarks>
            Console.instance?.Print(ThingText.Text(AdminCheck.TextKey(Verdict.DeniedModuleOff)));
            return;
        }

        /// <remarks>The verbs are clientHandler RPCs, so the dedicated build has to ask the host instead of see the console. The Commands line carries its own permission and executes close to the target, so this forwards instead of refusing.</remarks>
        if (net != null && !net.IsServer() && RemoteAdmin.Sendable(parsed) && ThingRemoteCommands.Available
            && ThingModules.ProductActive(out ZalraRia.Cyribex.Crucible.ConfigBlockReason _))
        {
            // The raw arguments are sent rather than the parsed form, so the host parses them
            // again itself.
            ThingRemoteCommands.Send(args);
            // This only confirms the send. The host's answer is not printed here.
            Console.instance?.Print(ThingText.Text("cmd_remote_sent"));
            return;
        }

        // Local lines run with full standing. On a client that could not forward, Execute still
        // answers LocalOnly because this is not the server.
        foreach (string line in Execute(args, Admin(), fromLocalAuthority: true, requesterIsAdmin: true))
        {
            Console.instance?.Print(line);
        }
    }

    /// <summary>
    /// Exposed so the dedicated-server console can run, and a remote admin's line can be answered, without the
    /// client Console.
    /// </summary>
    public static IEnumerable<string> Execute(IReadOnlyList<string> args, Actor admin, bool fromLocalAuthority, bool requesterIsAdmin,
        string requesterConnection = "")
    {
        // This is an iterator, so none of the checks or actions below run until the caller
        // enumerates the result. A caller that drops the sequence performs nothing.
        ParsedCommand parsed = CommandParser.Parse(args);
        if (parsed.Kind == CommandKind.Help)
        {
            yield return ThingText.Text("cmd_help");
            yield break;
        }

        if (parsed.Kind == CommandKind.Unknown)
        {
            yield return ThingText.Format("cmd_unknown_verb", parsed.Text);
            yield break;
        }

        if (parsed.Kind == CommandKind.BadUsage)
        {
            /// <remarks>Its own sentence: "unknown verb" would invite a typo the player already has right.</remarks>
            yield return ThingText.Format("cmd_usage", parsed.Text);
            yield break;
        }

        ThingConfig config = Plugin.Settings;
        // A missing config, an inactive product or no ZNet all give the same module-off reply.
        if (config == null || !ThingModules.ProductActive(out ZalraRia.Cyribex.Crucible.ConfigBlockReason _) || ZNet.instance == null)
        {
            yield return ThingText.Text(AdminCheck.TextKey(Verdict.DeniedModuleOff));
            yield break;
        }

        // Actions only ever execute on the server, and only while ThingServer is active.
        if (!ZNet.instance.IsServer() || !ThingServer.Active)
        {
            yield return ThingText.Text(AdminCheck.TextKey(Verdict.LocalOnly));
            yield break;
        }

        /// <remarks>The player's own line, protected or not.</remarks>
        if (parsed.Kind == CommandKind.Verb && parsed.Action == ThingAction.Setaccess && parsed.Text == "self")
        {
            // Local authority or admin standing means every right. Anyone else gets only their own
            // stored rights.
            bool full = fromLocalAuthority || requesterIsAdmin;
            yield return AdminPermissions.Wire(full, full ? AdminRight.All : ThingAccess.Of(admin.Id));
            yield break;
        }

        /// <remarks>The panel's player list, ahead of the check on purpose. The check decides who = self, and an admin gives a name, so it would refuse the one read the panel sends precisely when it is entitled. Gated on players instead, so the spec is still entitlement-checked and a player can only ever be offered what they could already write to.</remarks>
        if (!fromLocalAuthority && !requesterIsAdmin && parsed.Kind == CommandKind.Status && args.Count >= 2
            && string.Equals(args[0], "ui-read", System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(args[1], "players", System.StringComparison.OrdinalIgnoreCase)
            && ZalraRia.Thing.Admin.AdminPermissions.Covers(ThingAccess.Of(admin.Id), ThingAction.Players)
            && ThingUiQueries.TryRead(args, admin, fromLocalAuthority, requesterIsAdmin, out IReadOnlyList<string> boardLines, argsAlreadySkipped: true))
        {
            foreach (string boardLine in boardLines)
            {
                yield return boardLine;
            }

            yield break;
        }

        // Local authority and admins pass AdminRight.None. Their standing comes through the two
        // flags, so their stored rights are not looked up.
        var facts = new RequestFacts(Role(), fromLocalAuthority, requesterIsAdmin, ThingDelve.Present, false,
            fromLocalAuthority || requesterIsAdmin ? AdminRight.None : ThingAccess.Of(admin.Id));

        /// <remarks>An id the player's own client does not carry is refused for the remote asker, because that client would hide it and ask again. The player holding the world still sees all. The advanced set still stops anyone it is not granted, not even by typing a name.</remarks>
        ThingAction action = parsed.Action;
        // A hidden action gets the same text as a disabled module, and this happens before any
        // rights check.
        if (!ActionCatalog.Visible(action, ThingModules.StepAside.AdminToolLoaded))
        {
            yield return ThingText.Text(AdminCheck.TextKey(Verdict.DeniedModuleOff));
            yield break;
        }

        // Decide returns a verdict either way. Permits tells a grant from a denial, and a denial
        // is shown through its own text key.
        Verdict denial = AdminCheck.Decide(action, facts, config.Rules());
        if (!AdminCheck.Permits(denial))
        {
            yield return ThingText.Text(AdminCheck.TextKey(denial));
            yield break;
        }

        /// <remarks>Read-only, before Actor is resolved below: a target the panel's Target box has not caught up with stops being null, and resolving it as "self" is exactly how a player quotes themselves away.</remarks>
        if (ThingUiQueries.TryRead(args, admin, fromLocalAuthority, requesterIsAdmin, out IReadOnlyList<string> lines))
        {
            foreach (string uiLine in lines)
            {
                yield return uiLine;
            }

            yield break;
        }

        // The second count covers only bans with an expiry. For example, three bans of which one
        // expires give 3 and 1.
        if (parsed.Kind == CommandKind.Status)
        {
            ModerationLedger ledger = ThingServer.Ledger;
            yield return ThingText.Format("cmd_status", ledger.Bans.Count,
                ledger.Bans.Values.Count(ban => ban.ExpiresUtc.HasValue), ledger.Mutes.Count, ledger.Warnings.Count);
            yield break;
        }

        // Only kick, tempban and ban need a reason. Warn and mute are not checked here.
        if ((parsed.Action is ThingAction.Kick or ThingAction.Tempban or ThingAction.Ban)
            && !Reasons.Acceptable(parsed.Text, config.Get<bool>(Config.ThingSettings.Moderation.KickReasonRequired)))
        {
            yield return ThingText.Text("cmd_reason_required");
            yield break;
        }

        IReadOnlyList<OnlinePlayer> online = ThingServer.Online();
        OnlinePlayer? found = null;
        // Only online players are searched. An empty target or "self" leaves found null.
        if (parsed.Target.Length > 0 && parsed.Target != "self")
        {
            Actor? match = PlayerMatch.Find(parsed.Target, online.Select(o => o.Actor));
            if (match.HasValue)
            {
                // The match is taken back to its online entry by id, and the first entry with that
                // id wins.
                found = online.First(o => o.Actor.Id == match.Value.Id);
            }
        }

        switch (parsed.Action)
        {
            case ThingAction.Readconfig or ThingAction.Writeconfig:
            {
                // A null ConfigFile means the parser produced no usable file spec.
                if (parsed.ConfigFile is null)
                {
                    yield return ThingText.Text("config_invalid");
                    yield break;
                }
                foreach (string line in ThingConfigFiles.Run(parsed.ConfigFile, admin, fromLocalAuthority, requesterConnection))
                {
                    yield return line;
                }
                yield break;
            }
            case ThingAction.Vanilla or ThingAction.Allow or ThingAction.Whitelist or ThingAction.Permit or ThingAction.Unpermit:
            {
                foreach (string line in ThingLists.Run(parsed, admin, fromLocalAuthority))
                {
                    yield return line;
                }
                yield break;
            }
            /// <remarks>Entitlement-checked, but not on entitlements: the board stamps the requester's own id, so a player can only ever adjust their own tools - there is no self spoofing to guard against.</remarks>
            case ThingAction.Setaccess:
            {
                if (parsed.Target == "self")
                {
                    /// <remarks>A panel's own click names nobody; the asker is the subject.</remarks>
                    parsed = new ParsedCommand(parsed.Kind, parsed.Action, admin.Id, parsed.Text, null, 0, false, null, false, false, null, null);
                }
                // Full standing is decided by the same rule as the "self" read above.
                foreach (string line in ThingAccess.Edit(parsed, admin, fromLocalAuthority || requesterIsAdmin))
                {
                    yield return line;
                }
                yield break;
            }
            case ThingAction.Message or ThingAction.Massmessage:
            {
                if (parsed.Message is null)
                {
                    yield return ThingText.Text("message_invalid");
                    yield break;
                }
                foreach (string line in ThingMessages.Run(parsed.Message, admin, fromLocalAuthority))
                {
                    yield return line;
                }
                yield break;
            }
            case ThingAction.Rooms or ThingAction.Roomspawn or ThingAction.Roomtp or ThingAction.Roomgenerate:
            {
                foreach (string line in ThingDelve.Run(parsed, admin, fromLocalAuthority))
                {
                    yield return line;
                }
                yield break;
            }
            case ThingAction.Regenerate or ThingAction.Time:
            {
                // ThingTime.Run returns a single line. Wrapping it keeps this case the same shape
                // as the others.
                foreach (string line in new[] { ThingTime.Run(parsed, admin, fromLocalAuthority) })
                {
                    yield return line;
                }
                yield break;
            }
            case ThingAction.Kick or ThingAction.Warn:
            {
                // Kick and warn need the player online. Unlike ban and unmute, they take no raw
                // id.
                if (found is null)
                {
                    yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                    yield break;
                }
                if (parsed.Action == ThingAction.Kick)
                {
                    // The kick result is not checked, so a kick always reports done.
                    ThingServer.Kick(found.Value, admin, parsed.Text);
                }
                else if (!ThingServer.WarnWithPersistence(found.Value, admin, parsed.Text))
                {
                    /// <remarks>Without this line a failed save reads as a successful warning.</remarks>
                    yield return PersistenceFailed(parsed.Action, found.Value.Actor);
                    yield break;
                }
                yield return Done(parsed.Action, found.Value.Actor);
                yield break;
            }
            case ThingAction.Tempban or ThingAction.Ban:
            {
                // An offline target is accepted only if the text looks like an id. It then has an
                // empty name, so the reply shows the id alone.
                Actor? ban = found?.Actor
                             ?? (LooksLikeId(parsed.Target) ? new Actor(parsed.Target, "") : null);
                if (ban is null)
                {
                    yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                    yield break;
                }
                // Only tempban passes a duration. A ban passes null.
                ModerationWriteResult result = ThingServer.BanWithPersistence(ban.Value, found, admin, parsed.Text, parsed.Action == ThingAction.Tempban ? parsed.Duration : null);
                yield return result.Saved
                    ? Done(parsed.Action, found?.Actor ?? ban.Value)
                    /// <remarks>Never a success line for a ban that did not stick.</remarks>
                    : PersistenceFailed(parsed.Action, found?.Actor ?? ban.Value);
                yield break;
            }
            case ThingAction.Unban:
            {
                // The typed target goes straight to the ledger, with no online lookup and no
                // id-shape check.
                ModerationWriteResult result = ThingServer.UnbanWithPersistence(parsed.Target, admin);
                yield return result.Saved
                    ? Done(parsed.Action, new Actor(parsed.Target, ""))
                    : PersistenceFailed(parsed.Action, new Actor(parsed.Target, ""));
                yield break;
            }
            case ThingAction.Mute:
            {
                if (found is null)
                {
                    yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                    yield break;
                }
                // UntilLifted gives no expiry. Otherwise the parsed duration is used, falling back
                // to the configured default; a default of 30 with no duration gives 30 minutes.
                System.TimeSpan? muteDuration = parsed.UntilLifted
                    ? null
                    : parsed.Duration ?? System.TimeSpan.FromMinutes(config.Get<int>(Config.ThingSettings.Moderation.MuteDefaultMinutes));
                MuteWriteResult muteResult = ThingServer.Mute(found.Value, admin, parsed.Text, muteDuration);
                yield return MuteReply(muteResult, parsed.Action, found.Value.Actor);
                yield break;
            }
            case ThingAction.Freeze or ThingAction.Thaw:
            {
                if (found is null)
                {
                    yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                    yield break;
                }
                // A successful freeze or thaw is reported as pending, not done.
                yield return ThingServer.SetFrozen(found.Value, admin, parsed.Action == ThingAction.Freeze)
                    ? ThingText.Text("ui_pending")
                    : ThingText.Format("cmd_failed", ActionCatalog.Info(parsed.Action).Verb + " " + found.Value.Actor.Id);
                yield break;
            }
            /// <remarks>The offline branch takes a raw id too.</remarks>
            case ThingAction.Unmute:
            {
                Actor? target = found?.Actor
                                ?? (LooksLikeId(parsed.Target) ? new Actor(parsed.Target, "") : null);
                if (target is null)
                {
                    yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                    yield break;
                }
                yield return MuteReply(ThingServer.Unmute(target.Value, found, admin), parsed.Action, target.Value);
                yield break;
            }
            case ThingAction.Say:
            {
                bool said = ThingServer.Say(admin, parsed.Text, parsed.TopLeft);
                // The reply names "saytop" or "say" after TopLeft, not after the action.
                yield return ThingText.Format(said ? "cmd_done" : "cmd_failed", parsed.TopLeft ? "saytop" : "say");
                yield break;
            }
            case ThingAction.Shutdown:
            {
                // The shutdown always reports done, echoing the minutes as given.
                ThingServer.StartShutdown(admin, parsed.Minutes);
                yield return ThingText.Format("cmd_done", "shutdown " + parsed.Minutes);
                yield break;
            }
            case ThingAction.Cancelshutdown:
            {
                // False means no shutdown was running.
                yield return ThingServer.CancelShutdown(admin)
                    ? ThingText.Format("cmd_done", "cancelshutdown")
                    : ThingText.Format("cmd_failed", "no shutdown is running");
                yield break;
            }
            case ThingAction.Save:
            {
                ThingServer.SaveWorld(admin);
                yield return ThingText.Format("cmd_done", "save");
                yield break;
            }
            case ThingAction.Seed:
            {
                World world = ZNet.instance.GetWorld();
                if (world == null)
                {
                    yield return ThingText.Text("seed_unavailable");
                    yield break;
                }
                // The request is audited with a default target before the seed is returned.
                ThingServer.Audit(admin, action, default, AuditOutcome.Applied, "world seed requested");
                yield return ThingText.Format("seed_value", world.m_seedName);
                yield break;
            }
        }

        // Any action without a case above ends here as an unknown verb.
        yield return ThingText.Format("cmd_unknown_verb", ActionCatalog.Info(parsed.Action).Verb);
    }

    /// <summary>
    /// Saved gets the usual done line. LiveOnly warns that the save state is unknown, and anything
    /// else is treated as the product being off.
    /// </summary>
    private static string MuteReply(MuteWriteResult result, ThingAction action, Actor target) => result switch
    {
        MuteWriteResult.LiveOnly => ThingText.Text("mute_persistence_unknown"),
        MuteWriteResult.Saved => Done(action, target),
        /// <remarks>Only reachable if the product was disabled between the check above and the join.</remarks>
        _ => ThingText.Text("refused_product_off"),
    };

    /// <summary>
    /// An empty name falls back to the id. For example, id "12345" with no name gives "ban 12345".
    /// </summary>
    private static string PersistenceFailed(ThingAction action, Actor target) =>
        ThingText.Format("cmd_failed", ActionCatalog.Info(action).Verb + " " + (target.Name.Length > 0 ? target.Name : target.Id));

    /// <summary>
    /// A named target shows both name and id, as "ban Name (12345)". An unnamed one shows the id
    /// alone.
    /// </summary>
    private static string Done(ThingAction action, Actor target) =>
        ThingText.Format("cmd_done", ActionCatalog.Info(action).Verb + " " + (target.Name.Length > 0 ? target.Name + " (" + target.Id + ")" : target.Id));

    /// <summary>
    /// An underscore must come after the first character, or else every character must be a digit.
    /// "12345" and "a_1" pass, while "_a" and "Name" do not.
    /// </summary>
    private static bool LooksLikeId(string text) => text.Length > 0 && (text.IndexOf('_') > 0 || text.All(char.IsDigit));

    private static ThingRole Role()
    {
        // A plugin that is not ready, or any unlisted role, counts as host or single player.
        return (Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Role : Cyribex.Crucible.SessionRole.Undetermined) switch
        {
            Cyribex.Crucible.SessionRole.Client => ThingRole.PureClient,
            Cyribex.Crucible.SessionRole.DedicatedServer => ThingRole.Dedicated,
            _ => ThingRole.HostOrSingle,
        };
    }

    private static Actor Admin()
    {
        // The Unity object test also treats a destroyed player as absent, which gives the name
        // "console".
        string name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "console";
        // The actor id is a fixed "server" or "host", never the local player's own id.
        return new Actor((ZNet.instance != null && ZNet.instance.IsDedicated()) ? "server" : "host", name);
    }
}
