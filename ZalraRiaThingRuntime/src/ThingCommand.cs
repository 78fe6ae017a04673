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
public sealed partial class ThingCommand : ConsoleCommand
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
        // Only the seed verb is checked against the WorldTools module here, before anything is
        // forwarded.
        if (parsed.Kind == CommandKind.Action && parsed.Action == ThingAction.ShowSeed && !ThingModules.Active(Integration.ThingModule.WorldTools))
        {
            /// <remarks>Explicit, not silence: a player who typed thing should hear that the module is off here.</remarks>
            Console.instance?.Print(ThingText.Text(AdminCheck.TextKey(Verdict.ProductOff)));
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
        // answers NeedsRelay because this is not the server.
        foreach (string line in Execute(args, Admin(), fromLocalAuthority: true, requesterIsAdmin: true))
        {
            Console.instance?.Print(line);
        }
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
            Cyribex.Crucible.SessionRole.Client => ThingRole.Client,
            Cyribex.Crucible.SessionRole.DedicatedServer => ThingRole.DedicatedServer,
            _ => ThingRole.Host,
        };
    }
}
