/*
 * Turns one tokenised thing command into the lines a console should print, and runs actions only
 * on a server whose Thing side is active. Execute is a lazy iterator. It parses the arguments and
 * answers the help, unknown-verb and usage forms. It then refuses unless settings, the product and
 * the server are up, and gates the action through the catalog and AdminCheck. Two early paths skip
 * the rule check: a caller asking for its own rights, and a non-admin holding the player-list
 * right who reads the player list. Accepted actions go to ThingConfigFiles, ThingLists,
 * ThingAccess, ThingMessages, ThingDelve, ThingTime or ThingServer, and each branch ends the
 * sequence after its reply lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Communication;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Integration;
using ZalraRia.Thing.Moderation;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime
{
    /// <summary>Runs <c>thing</c> on the server or dedicated console.</summary>
    public sealed partial class ThingCommand : ConsoleCommand
    {
        /// <summary>
        /// Parses, gates and runs one command, returning the lines to print.
        /// <paramref name="requesterIsAdmin"/> is true when the caller is the
        /// local authority or a server administrator.
        /// </summary>
        public static IEnumerable<string> Execute(
            IReadOnlyList<string> args,
            Actor admin,
            bool fromLocalAuthority,
            bool requesterIsAdmin,
            string requesterConnection = "")
        {
            // Because this is an iterator, nothing below runs until the caller enumerates the
            // result. Parsing comes first, so help, unknown-verb and usage replies are given even
            // when the product or server is down.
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

            if (parsed.Kind == CommandKind.Usage)
            {
                yield return ThingText.Format("cmd_usage", parsed.Text);
                yield break;
            }

            // A missing config, an inactive product or no network instance all produce the same
            // product-off text.
            ThingConfig settings = Plugin.Settings;
            if (settings == null ||
                !ThingModules.ProductActive(out ConfigBlockReason blocked) ||
                ZNet.instance == null)
            {
                yield return ThingText.Text(AdminCheck.TextKey(Verdict.ProductOff));
                yield break;
            }

            // A client, or a server whose Thing side is not active, does not run actions itself
            // and is told to relay instead.
            if (!ZNet.instance.IsServer() || !ThingServer.Active)
            {
                yield return ThingText.Text(AdminCheck.TextKey(Verdict.NeedsRelay));
                yield break;
            }

            // The caller's own rights, answered before any rule check.
            if (parsed.Kind == CommandKind.Action &&
                parsed.Action == ThingAction.GrantEdit &&
                parsed.Text == "self")
            {
                // Full callers are answered with every right, and anyone else with the rights
                // recorded for their own id, so this answer needs no permission.
                bool full = fromLocalAuthority || requesterIsAdmin;
                yield return AdminPermissions.Wire(full,
                    full ? AdminRight.All : ThingAccess.Of(admin.Id));
                yield break;
            }

            // A moderator granted the player view reads the player list directly.
            if (!fromLocalAuthority && !requesterIsAdmin &&
                parsed.Kind == CommandKind.Status &&
                args.Count >= 2 &&
                string.Equals(args[0], "ui-read", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(args[1], "players", StringComparison.OrdinalIgnoreCase) &&
                AdminPermissions.Covers(ThingAccess.Of(admin.Id), ThingAction.ListPlayers) &&
                ThingUiQueries.TryRead(args, admin, fromLocalAuthority, requesterIsAdmin,
                    out IReadOnlyList<string> playerLines, true))
            {
                foreach (string line in playerLines)
                {
                    yield return line;
                }

                yield break;
            }

            // The facts carry the role, the two authority flags, whether ThingDelve is present
            // and, for callers without full authority, the rights recorded for their id. Full
            // callers pass AdminRight.None here because their access comes from the flags.
            RequestFacts facts = new RequestFacts(Role(), fromLocalAuthority, requesterIsAdmin,
                ThingDelve.Present, false,
                fromLocalAuthority || requesterIsAdmin ? AdminRight.None : ThingAccess.Of(admin.Id));
            // An action the catalog hides, given whether the admin tool is loaded, is refused with
            // the same product-off text as a disabled product.
            if (!ActionCatalog.Visible(parsed.Action, ThingModules.StepAside.AdminToolLoaded))
            {
                yield return ThingText.Text(AdminCheck.TextKey(Verdict.ProductOff));
                yield break;
            }

            // The verdict's own text key is the refusal text, so each refusing verdict prints its
            // own reason.
            Verdict verdict = AdminCheck.Decide(parsed.Action, facts, settings.Rules());
            if (!AdminCheck.Permits(verdict))
            {
                yield return ThingText.Text(AdminCheck.TextKey(verdict));
                yield break;
            }

            // UI read queries are tried only after the verdict permits; when TryRead recognises
            // the arguments, its lines are the whole reply.
            if (ThingUiQueries.TryRead(args, admin, fromLocalAuthority, requesterIsAdmin,
                    out IReadOnlyList<string> readLines, false))
            {
                foreach (string line in readLines)
                {
                    yield return line;
                }

                yield break;
            }

            // Status reports four counts: bans, the bans that have an expiry, mutes and warnings.
            // For example, three bans of which one expires give 3 and 1.
            if (parsed.Kind == CommandKind.Status)
            {
                ModerationLedger ledger = ThingServer.Ledger;
                yield return ThingText.Format("cmd_status", ledger.Bans.Count,
                    ledger.Bans.Values.Count(b => b.ExpiresUtc.HasValue),
                    ledger.Mutes.Count, ledger.Warnings.Count);
                yield break;
            }

            // Kick, ban and temp ban check the reason text before any player lookup, and the
            // KickReasonRequired setting is passed along, so whether a reason is demanded follows
            // config.
            if ((parsed.Action == ThingAction.Kick ||
                 parsed.Action == ThingAction.Ban ||
                 parsed.Action == ThingAction.TempBan) &&
                !Reasons.Acceptable(parsed.Text,
                    settings.Get<bool>(ThingSettings.Moderation.KickReasonRequired)))
            {
                yield return ThingText.Text("cmd_reason_required");
                yield break;
            }

            // Target lookup considers only players online now. An empty target or self skips it,
            // and an unmatched name leaves target null, so each branch decides whether an offline
            // id will do.
            IReadOnlyList<OnlinePlayer> live = ThingServer.Online();
            OnlinePlayer? target = null;
            if (parsed.Target.Length > 0 && parsed.Target != "self")
            {
                Actor? found = PlayerMatch.Find(parsed.Target, live.Select(o => o.Actor));
                if (found != null)
                {
                    // The match is mapped back to its OnlinePlayer by id, since Find returns only
                    // the Actor.
                    target = live.First(o => o.Actor.Id == found.Value.Id);
                }
            }

            // Every case yields its reply lines and then ends the iterator, so one command never
            // reaches two branches.
            switch (parsed.Action)
            {
                case ThingAction.RemoteConfigRead:
                case ThingAction.RemoteConfigWrite:
                {
                    // A config action without parsed file details is rejected before
                    // ThingConfigFiles sees it.
                    if (parsed.ConfigFile == null)
                    {
                        yield return ThingText.Text("config_invalid");
                        yield break;
                    }

                    foreach (string line in ThingConfigFiles.Run(
                        parsed.ConfigFile, admin, fromLocalAuthority, requesterConnection))
                    {
                        yield return line;
                    }

                    yield break;
                }
                case ThingAction.PermitListView:
                case ThingAction.PermitAdd:
                case ThingAction.PermitRemove:
                case ThingAction.AdminListView:
                case ThingAction.AdminListEdit:
                    foreach (string line in ThingLists.Run(parsed, admin, fromLocalAuthority))
                    {
                        yield return line;
                    }

                    yield break;
                case ThingAction.GrantEdit:
                    // A self target is replaced with the caller's own id, keeping kind, action and
                    // text and clearing the other optional fields.
                    if (parsed.Target == "self")
                    {
                        parsed = new ParsedCommand(parsed.Kind, parsed.Action, admin.Id, parsed.Text,
                            null, 0, false, null, false, false, null, null);
                    }

                    // Edits carry full authority only for the local authority or a server admin.
                    foreach (string line in ThingAccess.Edit(parsed, admin,
                        fromLocalAuthority || requesterIsAdmin))
                    {
                        yield return line;
                    }

                    yield break;
                case ThingAction.MessageOfTheDay:
                case ThingAction.Announcements:
                    if (parsed.Message == null)
                    {
                        yield return ThingText.Text("message_invalid");
                        yield break;
                    }

                    foreach (string line in ThingMessages.Run(parsed.Message, admin,
                        fromLocalAuthority))
                    {
                        yield return line;
                    }

                    yield break;
                case ThingAction.RegenerationPage:
                case ThingAction.RegenerateNature:
                case ThingAction.ResetDungeons:
                case ThingAction.ResetResources:
                    foreach (string line in ThingDelve.Run(parsed, admin, fromLocalAuthority))
                    {
                        yield return line;
                    }

                    yield break;
                // Time actions produce a single line rather than a sequence.
                case ThingAction.GlobalTime:
                case ThingAction.ReleaseTime:
                    yield return ThingTime.Run(parsed, admin, fromLocalAuthority);
                    yield break;
                case ThingAction.Kick:
                case ThingAction.Warn:
                {
                    // Kick and warn need the player online; an offline name or id gets the
                    // unknown-player reply.
                    if (target == null)
                    {
                        yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                        yield break;
                    }

                    if (parsed.Action == ThingAction.Kick)
                    {
                        ThingServer.Kick(target.Value, admin, parsed.Text);
                    }
                    else
                    {
                        ThingServer.Warn(target.Value, admin, parsed.Text);
                    }

                    yield return Done(parsed.Action, target.Value.Actor);
                    yield break;
                }
                case ThingAction.Ban:
                case ThingAction.TempBan:
                {
                    // When no online player matched, a ban falls back to an offline subject if the
                    // target looks like an id, giving it an empty name. The online entry, possibly
                    // null, is passed to Ban alongside it.
                    Actor? subject = target != null
                        ? target.Value.Actor
                        : (LooksLikeId(parsed.Target)
                            ? new Actor(parsed.Target, "")
                            : (Actor?)null);
                    if (subject == null)
                    {
                        yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                        yield break;
                    }
                    // Only a temp ban passes the parsed duration; a plain ban passes null.
                    ThingServer.Ban(subject.Value, target, admin, parsed.Text,
                        parsed.Action == ThingAction.TempBan ? parsed.Duration : null);
                    yield return Done(parsed.Action, subject.Value);
                    yield break;
                }
                // Unban does no lookup and acts on the raw target text, so it also covers players
                // who are not online.
                case ThingAction.Unban:
                    ThingServer.Unban(parsed.Target, admin);
                    yield return Done(parsed.Action, new Actor(parsed.Target, ""));
                    yield break;
                case ThingAction.Mute:
                {
                    if (target == null)
                    {
                        yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                        yield break;
                    }

                    // Muted until lifted, else for the given time or the configured default.
                    TimeSpan? duration = parsed.UntilLifted
                        ? (TimeSpan?)null
                        : (parsed.Duration ?? TimeSpan.FromMinutes(settings.Get<int>(
                            ThingSettings.Moderation.MuteDefaultMinutes)));
                    // With neither until-lifted nor a duration, and MuteDefaultMinutes set to 30,
                    // the mute lasts 30 minutes. MuteReply turns the result of ThingServer.Mute
                    // into the reply line.
                    yield return MuteReply(ThingServer.Mute(target.Value, admin,
                        parsed.Text, duration), parsed.Action, target.Value.Actor);
                    yield break;
                }
                case ThingAction.Unmute:
                {
                    // Unlike mute, unmute accepts an offline id, as ban does.
                    Actor? subject = target != null
                        ? target.Value.Actor
                        : (LooksLikeId(parsed.Target) ? new Actor(parsed.Target, "") : (Actor?)null);
                    if (subject == null)
                    {
                        yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                        yield break;
                    }

                    yield return MuteReply(
                        ThingServer.Unmute(subject.Value, target, admin),
                        parsed.Action, subject.Value);
                    yield break;
                }
                case ThingAction.FreezePlayer:
                case ThingAction.UnfreezePlayer:
                {
                    if (target == null)
                    {
                        yield return ThingText.Format("cmd_unknown_player", parsed.Target);
                        yield break;
                    }

                    // Success prints the pending text rather than a done line; failure names the
                    // catalog verb followed by a space and the player id.
                    bool freeze = parsed.Action == ThingAction.FreezePlayer;
                    yield return ThingServer.SetFrozen(target.Value, admin, freeze)
                        ? ThingText.Text("ui_pending")
                        : ThingText.Format("cmd_failed", ActionCatalog.Info(parsed.Action).Verb + " " +
                                               target.Value.Actor.Id);
                    yield break;
                }
                case ThingAction.Broadcast:
                {
                    bool ok = ThingServer.Say(admin, parsed.Text, parsed.TopLeft);
                    // The reply names saytop or say, following the top-left flag.
                    yield return ThingText.Format(ok ? "cmd_done" : "cmd_failed",
                        parsed.TopLeft ? "saytop" : "say");
                    yield break;
                }
                case ThingAction.Shutdown:
                    // Shutdown always reports done with its minutes, such as shutdown 5 for five
                    // minutes.
                    ThingServer.StartShutdown(admin, parsed.Minutes);
                    yield return ThingText.Format("cmd_done", "shutdown " + parsed.Minutes);
                    yield break;
                case ThingAction.CancelShutdown:
                    // Cancelling reports failure whenever CancelShutdown returns false, with text
                    // saying no shutdown is running.
                    yield return ThingServer.CancelShutdown(admin)
                        ? ThingText.Format("cmd_done", "cancelshutdown")
                        : ThingText.Format("cmd_failed", "no shutdown is running");
                    yield break;
                case ThingAction.SaveWorld:
                    ThingServer.SaveWorld(admin);
                    yield return ThingText.Format("cmd_done", "save");
                    yield break;
                case ThingAction.ShowSeed:
                {
                    // The seed is shown only when a world is loaded, and the request is audited
                    // with a default target before the value is yielded.
                    World world = ZNet.instance.GetWorld();
                    if (world == null)
                    {
                        yield return ThingText.Text("seed_unavailable");
                        yield break;
                    }

                    ThingServer.Audit(admin, parsed.Action, default,
                        AuditOutcome.Done, "world seed requested");
                    yield return ThingText.Format("seed_value", world.m_seedName);
                    yield break;
                }
                default:
                    // An action reaching here passed every gate but has no handler, and is
                    // reported as unknown by its catalog verb.
                    yield return ThingText.Format("cmd_unknown_verb",
                        ActionCatalog.Info(parsed.Action).Verb);
                    yield break;
            }
        }

        /// <summary>
        /// Builds the local caller: the id is server on a dedicated host and host otherwise, and
        /// the name is the local player's, or console when there is none.
        /// </summary>
        private static Actor Admin()
        {
            string player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "console";
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            return new Actor(dedicated ? "server" : "host", player);
        }
    }
}
