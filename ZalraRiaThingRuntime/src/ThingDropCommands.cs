/*
 * Runs a two-step "drops" console command that first previews and then removes item drops near the
 * caller's player. On the client, Run and Send issue requests through the request client and keep
 * the tasks in pending; Tick polls them each frame, stores the preview token and can confirm on
 * its own. On the server, Apply authorizes the caller and stores a Preview per actor with a
 * 20-second expiry. A matching confirm groups the approved drops by owner into batches that Next
 * and Poll send one at a time to each owner's ApplyOwner. Session generation numbers tie callers,
 * previews and pending tasks to one session, and state is cleared when it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using ZalraRia.Thing.Moderation;
using ZalraRia.Thing.WorldAdmin;
using Jotunn.Managers;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime;

public static class ThingDropCommands
{
    /// <summary>
    /// OperationId names the client-to-server request, and OwnerId, built from it, names the
    /// server-to-owner peer command.
    /// </summary>
    const string OperationId = "cyribex.thing.drops";
    const string OwnerId = OperationId + "_owner";
    /// <summary>
    /// Marker is the first element of a preview reply, which Tick uses to tell a (marker, token,
    /// text) preview from plain message lines.
    /// </summary>
    const string Marker = "THING_DROPS_CONFIRM";
    /// <summary>
    /// Four position and radius fields plus at most 48 approvals give a batch of at most 52
    /// entries, which is the upper bound ApplyOwner accepts.
    /// </summary>
    const int BatchSize = 48;
    static IDisposable? operation;
    static IDisposable? ownerCommand;
    /// <summary>
    /// Server-side previews are keyed by actor id ("host" or the peer's host name), so each caller
    /// has at most one preview and a new preview replaces the old one.
    /// </summary>
    static readonly Dictionary<string, Preview> previews = new(StringComparer.Ordinal);
    /// <summary>
    /// pending holds client-side tasks whose replies are not yet printed, and uiPending is the
    /// subset whose replies also go to UiReply.
    /// </summary>
    static readonly List<Task<OperationResult<IReadOnlyList<string>>>> pending = [];
    static readonly HashSet<Task<OperationResult<IReadOnlyList<string>>>> uiPending = [];
    /// <summary>
    /// token is the client-side copy of the last preview token; it is sent with confirm and cleared
    /// on cancel or when any reply arrives.
    /// </summary>
    static string token = "";
    /// <summary>
    /// generation is -1 before Initialize and after Shutdown, and Tick resets all state whenever it
    /// differs from the session generation.
    /// </summary>
    static long generation = -1;
    public static event Action<IReadOnlyList<string>>? UiReply;
    /// <summary>
    /// Preview is a snapshot taken at preview time; confirm checks the caller against it, and
    /// Targets limits removal to drops seen then.
    /// </summary>
    sealed class Preview
    {
        public Vector3 Center;
        public int Radius;
        public long PlayerId;
        public ZNetPeer? Peer;
        public string Token = "";
        public DateTime Expires;
        public long Generation;
        public HashSet<string> Targets = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Caller holds the requester's identity, captured once in Apply and checked again by Authorize
    /// before every batch.
    /// </summary>
    sealed class Caller
    {
        public Actor Actor;
        public ZNetPeer? Peer;
        public bool IsLocal;
        public bool ContextAdmin;
        public long Generation;
    }
    sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>>
    {
        public byte[] EncodeRequest(IReadOnlyList<string> value) => RemoteAdmin.EncodeRequest(value);
        public IReadOnlyList<string> DecodeRequest(byte[] bytes) => RemoteAdmin.DecodeRequest(bytes);
        public byte[] EncodeReply(IReadOnlyList<string> value) => RemoteAdmin.EncodeReply(value);
        public IReadOnlyList<string> DecodeReply(byte[] bytes) => RemoteAdmin.DecodeReply(bytes);
    }
    /// <summary>
    /// Initialize registers Apply as the server operation and ApplyOwner as the owner peer command,
    /// and keeps both handles for Shutdown.
    /// </summary>
    public static void Initialize(ProductRegistration registration)
    {
        generation = CruciblePlugin.Session.Generation;
        operation = CruciblePlugin.Services.Operations.Register<IReadOnlyList<string>, IReadOnlyList<string>>(registration,
            new OperationDescriptor(OperationId, new Version(1, 0)), new Codec(), Apply);
        ownerCommand = CruciblePlugin.Services.PeerCommands.Register<IReadOnlyList<string>, IReadOnlyList<string>>(registration,
            new OperationDescriptor(OwnerId, new Version(1, 0)), new Codec(), ApplyOwner);
    }
    /// <summary>
    /// Run returns false only when the first argument is not "drops". Bare "drops" asks for a
    /// preview, "confirm" sends the stored token, and "cancel" clears it.
    /// </summary>
    public static bool Run(string[] args, bool fromUi = false)
    {
        if (args.Length == 0 || !string.Equals(args[0], "drops", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (operation == null || !ThingModules.Active(ThingModule.WorldTools))
        {
            Print("refused_product_off");
            return true;
        }

        if (args.Length == 1)
        {
            Send(["preview"], fromUi);
        }
        else if (args.Length == 2 && args[1].Equals("confirm", StringComparison.OrdinalIgnoreCase))
        {
            // With no stored preview the token is empty, and Apply answers drops_expired because
            // it rejects empty tokens.
            Send(["confirm", token], fromUi);
        }
        else if (args.Length == 2 && args[1].Equals("cancel", StringComparison.OrdinalIgnoreCase))
        {
            token = "";
            Send(["cancel"], fromUi);
        }
        else
        {
            Print("drops_usage");
        }

        return true;
    }
    /// <summary>
    /// Send does not wait for the result; Tick collects it later.
    /// </summary>
    static void Send(string[] request, bool fromUi = false)
    {
        var task = CruciblePlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(OperationId, request, CancellationToken.None);
        pending.Add(task);
        if (fromUi)
        {
            uiPending.Add(task);
        }
    }
    static OperationExecution<IReadOnlyList<string>> Message(string key, params object[] values) =>
        OperationExecution<IReadOnlyList<string>>.Success([ThingText.Format(key, values)]);
    static OperationExecution<IReadOnlyList<string>> Apply(AuthorityContext context, IReadOnlyList<string> request)
    {
        var net = ZNet.instance;
        if (!net || !net.IsServer() || !ThingServer.Active || !ThingModules.Active(ThingModule.WorldTools) || Plugin.Settings == null)
        {
            return Message("refused_product_off");
        }

        // A remote sender id is parsed as a peer uid. The peer stays null when the caller is
        // local, the id does not parse or no ready peer matches, and Authorize then refuses.
        ZNetPeer? peer = !context.IsLocal && long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var uid)
            ? net.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_uid == uid) : null;
        // A remote caller with no peer gets an empty actor id, which Authorize turns into
        // drops_unavailable.
        var actorId = context.IsLocal ? "host" : peer?.m_socket?.GetHostName() ?? "";
        var caller = new Caller { Actor = new(actorId, peer?.m_playerName ?? ""), Peer = peer, IsLocal = context.IsLocal,
            ContextAdmin = context.IsAdmin, Generation = context.Session.Generation };
        var refusal = Authorize(caller, null, out var player);
        if (refusal != null)
        {
            return Message(refusal);
        }

        // The radius is read on every request, and Authorize rejects a confirm if it changed since
        // the preview.
        var radius = Plugin.Settings.Get(ThingSettings.World.RemoveDropsRadius);
        if (request.Count == 1 && request[0] == "cancel")
        {
            // Cancel succeeds even when no preview exists.
            previews.Remove(actorId);
            context.MarkDecisionMade();
            return Message("drops_canceled");
        }

        if (request.Count == 1 && request[0] == "preview")
        {
            var center = player!.transform.position;
            if (!Finite(center))
            {
                return Message("drops_unavailable");
            }

            // Only the targets' Approval strings are kept, and confirm removes the intersection of
            // these with the drops loaded at that moment.
            var targets = ThingDrops.Loaded(center, radius);
            var preview = new Preview { Center = center, Radius = radius, PlayerId = player.GetPlayerID(), Peer = peer,
                Token = Guid.NewGuid().ToString("N"), Expires = DateTime.UtcNow.AddSeconds(20), Generation = caller.Generation,
                Targets = new(targets.Select(t => t.Approval), StringComparer.Ordinal) };
            previews[actorId] = preview;
            context.MarkDecisionMade();
            return OperationExecution<IReadOnlyList<string>>.Success([Marker, preview.Token,
                ThingText.Format("drops_preview", targets.Count, radius)]);
        }

        // A malformed confirm, a missing preview, or an empty or mismatched token answers
        // drops_expired and leaves any stored preview in place.
        if (request.Count != 2 || request[0] != "confirm" || !previews.TryGetValue(actorId, out var approved) ||
            request[1].Length == 0 || request[1] != approved.Token)
        {
            return Message("drops_expired");
        }

        // The preview is removed before the expiry and authorization checks, so each token can be
        // used only once even if the confirm then fails.
        previews.Remove(actorId);
        if (DateTime.UtcNow > approved.Expires)
        {
            return Message("drops_expired");
        }

        refusal = Authorize(caller, approved, out player);
        if (refusal != null)
        {
            return Message(refusal);
        }

        // The area is scanned again at the preview center, so drops that vanished or appeared
        // since the preview are left out.
        var targetsToRemove = ThingDrops.Loaded(approved.Center, radius).Where(t => approved.Targets.Contains(t.Approval)).ToArray();
        var batches = new Queue<(long Owner, string[] Values)>();
        // Each owner's distinct approvals are split into chunks of 48. For example, 100 approvals
        // become batches of 52, 52 and 8 values, counting the x, y, z and radius prefix.
        foreach (var owner in targetsToRemove.GroupBy(t => t.Owner))
        {
            var approvals = owner.Select(t => t.Approval).Distinct(StringComparer.Ordinal).ToArray();
            for (var i = 0; i < approvals.Length; i += BatchSize)
            {
                batches.Enqueue((owner.Key, new[] {
                    F(approved.Center.x), F(approved.Center.y), F(approved.Center.z), radius.ToString(CultureInfo.InvariantCulture)
                }.Concat(approvals.Skip(i).Take(BatchSize)).ToArray()));
            }
        }

        context.MarkDecisionMade();
        // The actor's name is replaced with the player's name for the audit entries.
        caller.Actor = new(actorId, player!.GetPlayerName());
        return Next(batches, caller, approved, 0);
    }
    /// <summary>
    /// Authorize returns null when permitted, otherwise a text key. When expected is given, the
    /// caller must also still match that preview.
    /// </summary>
    static string? Authorize(Caller caller, Preview? expected, out Player? player)
    {
        player = null;
        var net = ZNet.instance;
        // A caller from an earlier session generation is refused as if the product were off.
        if (!net || !net.IsServer() || !ThingServer.Active || !ThingModules.Active(ThingModule.WorldTools) ||
            Plugin.Settings == null || caller.Generation != CruciblePlugin.Session.Generation)
        {
            return "refused_product_off";
        }
        if (caller.Actor.Id.Length == 0)
        {
            return "drops_unavailable";
        }
        if (caller.IsLocal)
        {
            player = Player.m_localPlayer;
        }
        else
        {
            var peer = caller.Peer;
            // A remote peer must still be connected, still present in the peer list as the same
            // object, and still report the captured host name.
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected() ||
                !net.GetPeers().Any(p => ReferenceEquals(p, peer)) || peer.m_socket == null ||
                !string.Equals(peer.m_socket.GetHostName(), caller.Actor.Id, StringComparison.Ordinal))
            {
                return "drops_unavailable";
            }

            // The player is found through the peer's character id, and is null when that character
            // is not loaded here.
            player = ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>();
        }
        if (player == null || player.GetPlayerID() == 0 || !Finite(player.transform.position))
        {
            return "drops_unavailable";
        }
        // Role is dedicated server, single player when there are no peers, or host otherwise.
        var role = net.IsDedicated() ? ThingRole.DedicatedServer : net.GetPeers().Count == 0 ? ThingRole.SinglePlayer : ThingRole.Host;
        // A local caller is always admin, while a remote caller needs both the context admin flag
        // and net.IsAdmin for its host name; non-admins are judged by ThingAccess rights.
        var admin = caller.IsLocal || caller.ContextAdmin && net.IsAdmin(caller.Actor.Id);
        var decision = AdminCheck.Decide(ThingAction.RemoveDrops, new(role, caller.IsLocal, admin, false, false,
            admin ? AdminRight.None : ThingAccess.Of(caller.Actor.Id)), Plugin.Settings.Rules());
        if (!AdminCheck.Permits(decision))
        {
            return AdminCheck.TextKey(decision);
        }
        // A player who moved 2.5 units from the preview center, changed peer or id, or saw the
        // radius setting change gets drops_expired.
        if (expected != null && (expected.Generation != caller.Generation || !ReferenceEquals(caller.Peer, expected.Peer) ||
            player.GetPlayerID() != expected.PlayerId || Plugin.Settings.Get(ThingSettings.World.RemoveDropsRadius) != expected.Radius ||
            Vector3.Distance(player.transform.position, expected.Center) > 2f))
        {
            return "drops_expired";
        }
        return null;
    }
    /// <summary>
    /// Next sends one batch per call and checks authorization before each one. If a later check
    /// fails after some removals, the result is recovery instead of a plain refusal.
    /// </summary>
    static OperationExecution<IReadOnlyList<string>> Next(Queue<(long Owner, string[] Values)> batches, Caller caller, Preview approved, int removed)
    {
        if (batches.Count == 0)
        {
            ThingServer.Audit(caller.Actor, ThingAction.RemoveDrops, default, AuditOutcome.Done, "removed stacks=" + removed);
            return Message("drops_done", removed);
        }
        var refusal = Authorize(caller, approved, out _);
        if (refusal != null)
        {
            if (removed > 0)
            {
                return Recovery(caller.Actor, removed, "authorization changed: " + refusal);
            }
            ThingServer.Audit(caller.Actor, ThingAction.RemoveDrops, default, AuditOutcome.Refused, "before removal: " + refusal);
            return Message(refusal);
        }
        var next = batches.Dequeue();
        // The third argument joins the preview token with the number of batches still queued, so
        // three batches send token:2, token:1 and token:0.
        var task = CruciblePlugin.PeerCommandClient.SendAsync<IReadOnlyList<string>, IReadOnlyList<string>>(next.Owner.ToString(CultureInfo.InvariantCulture),
            OwnerId, approved.Token + ":" + batches.Count.ToString(CultureInfo.InvariantCulture), next.Values, CancellationToken.None);
        // The count of approvals excludes the four leading position and radius fields.
        return Poll(task, batches, caller, approved, removed, next.Values.Length - 4);
    }
    /// <summary>
    /// Until the owner's task completes, Poll returns Pending with a callback that repeats the same
    /// poll.
    /// </summary>
    static OperationExecution<IReadOnlyList<string>> Poll(Task<OperationResult<IReadOnlyList<string>>> task,
        Queue<(long Owner, string[] Values)> batches, Caller caller, Preview approved, int removed, int approvedCount)
    {
        if (!task.IsCompleted)
        {
            return OperationExecution<IReadOnlyList<string>>.Pending(() => Poll(task, batches, caller, approved, removed, approvedCount));
        }
        // The reply must be exactly [status, count], and NumberStyles.None rejects signs, so the
        // count cannot be negative.
        if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded ||
            task.Result.Reply.Count != 2 || !int.TryParse(task.Result.Reply[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var ownerRemoved))
        {
            return Recovery(caller.Actor, removed, "owner outcome unknown");
        }
        var receipt = DropReceipt.Decide(task.Result.Reply[0], ownerRemoved, approvedCount, removed);
        if (receipt == DropReceiptOutcome.Recovery)
        {
            // The owner's count is trusted only if it lies between 0 and the batch's approval
            // count and the status is ok or refused. For example, a report of 60 removals for a
            // batch of 48 adds 0.
            var trusted = ownerRemoved >= 0 && ownerRemoved <= approvedCount && (task.Result.Reply[0] == "ok" || task.Result.Reply[0] == "refused")
                ? ownerRemoved : 0;
            return Recovery(caller.Actor, removed + trusted, "partial or invalid owner receipt");
        }
        // The owner count is added before the Refused check, but on that path only the refusal is
        // audited.
        removed += ownerRemoved;
        if (receipt == DropReceiptOutcome.Refused)
        {
            ThingServer.Audit(caller.Actor, ThingAction.RemoveDrops, default, AuditOutcome.Refused, "owner unavailable before removals");
            return Message("drops_unavailable");
        }
        return Next(batches, caller, approved, removed);
    }
    /// <summary>
    /// Recovery audits a failure with the total removals seen so far and returns RecoveryRequired
    /// without retrying.
    /// </summary>
    static OperationExecution<IReadOnlyList<string>> Recovery(Actor actor, int removed, string reason)
    {
        ThingServer.Audit(actor, ThingAction.RemoveDrops, default, AuditOutcome.Failed,
            reason + "; observed removed stacks=" + removed + "; no automatic retry");
        return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
    }
    /// <summary>
    /// ApplyOwner runs on the owning peer. A non-local request needs a verified server connection
    /// and 5 to 52 entries, which is four fields plus 1 to 48 approvals.
    /// </summary>
    static OperationExecution<IReadOnlyList<string>> ApplyOwner(PeerCommandContext context, IReadOnlyList<string> request)
    {
        if (!context.IsLocal && !context.ServerConnectionVerified || !ThingModules.Active(ThingModule.WorldTools) || request.Count < 5 || request.Count > 52)
        {
            return OperationExecution<IReadOnlyList<string>>.Rejected("DropsOwnerUnavailable");
        }
        // The radius must be a plain integer from 5 to 100, and the center must be finite.
        if (!float.TryParse(request[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(request[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !float.TryParse(request[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ||
            !int.TryParse(request[3], NumberStyles.None, CultureInfo.InvariantCulture, out var radius) ||
            radius is < 5 or > 100 || !Finite(new Vector3(x, y, z)))
        {
            return OperationExecution<IReadOnlyList<string>>.Rejected("MalformedDrops");
        }
        context.MarkDecisionMade();
        try
        {
            // Duplicate approvals are dropped, and the reply is ok or refused followed by the
            // number removed.
            var ok = ThingDrops.RemoveOwned(new(x, y, z), radius, request.Skip(4).Distinct(StringComparer.Ordinal).ToArray(), out var removed);
            return OperationExecution<IReadOnlyList<string>>.Success([ok ? "ok" : "refused", removed.ToString(CultureInfo.InvariantCulture)]);
        }
        catch
        {
            return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
        }
    }
    /// <summary>
    /// Tick needs regular calls. It resets all client and server state when the session generation
    /// changes or WorldTools is off, and otherwise prunes previews and handles finished tasks.
    /// </summary>
    public static void Tick()
    {
        if (generation != CruciblePlugin.Session.Generation || !ThingModules.Active(ThingModule.WorldTools))
        {
            generation = CruciblePlugin.Session.Generation;
            pending.Clear();
            uiPending.Clear();
            previews.Clear();
            token = "";
            return;
        }
        if (previews.Count > 0)
        {
            // Expired keys are copied into an array first, so the dictionary is not changed while
            // it is being enumerated.
            foreach (var expired in previews.Where(p => p.Value.Expires < DateTime.UtcNow).Select(p => p.Key).ToArray())
            {
                previews.Remove(expired);
            }
        }
        if (pending.Count == 0)
        {
            return;
        }
        // The loop runs over a copy because finished tasks are removed from pending inside it.
        foreach (var task in pending.ToArray())
        {
            if (!task.IsCompleted)
            {
                continue;
            }
            pending.Remove(task);
            // Every finished reply clears the token, so a confirm can only use the newest preview.
            token = "";
            var fromUi = uiPending.Remove(task);
            if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded)
            {
                Print("drops_unknown");
                if (fromUi)
                {
                    UiReply?.Invoke([ThingText.Text("drops_unknown")]);
                }
                continue;
            }
            var reply = task.Result.Reply;
            if (reply.Count == 3 && reply[0] == Marker)
            {
                token = reply[1];
                Console.instance?.Print(reply[2]);
                // Auto-confirm runs only for console requests when ConfirmDestructive is
                // explicitly false. A null Settings compares unequal to false, so nothing is
                // confirmed then.
                if (!fromUi && Plugin.Settings?.Get(ThingSettings.General.ConfirmDestructive) == false)
                {
                    Send(["confirm", token]);
                }
            }
            else
            {
                foreach (var line in reply)
                {
                    Console.instance?.Print(line);
                }
            }
            if (fromUi)
            {
                UiReply?.Invoke(reply);
            }
        }
    }
    static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) &&
                                     !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);
    /// <summary>
    /// The "R" format round-trips the float, so ApplyOwner parses back the same center values.
    /// </summary>
    static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    static void Print(string key) => Console.instance?.Print(ThingText.Text(key));
    /// <summary>
    /// ReleaseUiPending stops tracking UI tasks, and the continuation reads the Exception of
    /// faulted ones so that it counts as observed.
    /// </summary>
    internal static void ReleaseUiPending()
    {
        foreach (var task in uiPending)
        {
            pending.Remove(task);
            task.ContinueWith(completed => _ = completed.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        uiPending.Clear();
    }
    /// <summary>
    /// Shutdown disposes both registrations and clears all state, and setting generation to -1
    /// makes a later Tick reset again.
    /// </summary>
    public static void Shutdown()
    {
        operation?.Dispose();
        ownerCommand?.Dispose();
        ownerCommand = null;
        operation = null;
        pending.Clear();
        uiPending.Clear();
        UiReply = null;
        previews.Clear();
        token = "";
        generation = -1;
    }
}
