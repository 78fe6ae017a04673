/*
 * Runs the player teleport commands "goto" and "bring" as a request from a client to the
 * authority. The authority checks rights and characters, can ask the target to confirm, and then
 * tells the peer that owns the moving character to move it. On the client, Run and Submit queue
 * request tasks in pending, and Tick prints their replies once they finish. On the authority,
 * Apply builds a Grant and holds it in grants until the target sends "respond", and Authorize runs
 * again before each step. Both collections are emptied on a session generation change, when the
 * feature goes inactive, or on Shutdown.
 */
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Commands;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using ZalraRia.Thing.Moderation;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime
{
    internal static class ThingTeleportCommands
    {
        internal const string OperationId = "cyribex.thing.teleport";
        internal const string OwnerId = "cyribex.thing.teleport_owner";
        /// <summary>
        /// Registration handles returned by Initialize; Shutdown disposes them and sets them back
        /// to null.
        /// </summary>
        private static IDisposable operation, owner;
        /// <summary>
        /// Session generation that the collections belong to. It is -1 before Initialize and after
        /// Shutdown, so Tick clears state whenever it differs from the live generation.
        /// </summary>
        private static long generation = -1;
        /// <summary>
        /// Offers waiting for the target's answer, keyed by their random token. Apply caps them at
        /// 32 and allows at most one per target peer.
        /// </summary>
        private static readonly Dictionary<string, Grant> grants = new(StringComparer.Ordinal);
        /// <summary>
        /// Client-side request tasks from Submit, at most 16 at a time; Tick prints each one and
        /// removes it once it completes.
        /// </summary>
        private static readonly List<Task<OperationResult<IReadOnlyList<string>>>> pending = new();

        /// <summary>
        /// One teleport request on the authority. It stores who asked, who is affected, and the
        /// character ids and generation captured at creation, so Authorize can detect changes.
        /// Expires is in realtimeSinceStartup seconds.
        /// </summary>
        private sealed class Grant
        {
            internal string Token = "", Verb = "", CallerId = "", CallerName = "";
            internal ZNetPeer Caller;
            internal OnlinePlayer Target;
            internal bool Local, Consent;
            internal long Generation;
            internal float Expires;
            internal string CallerCharacter = "", TargetCharacter = "";
        }
        /// <summary>
        /// Uses RemoteAdmin's string-list encoding for requests and replies of both registered
        /// operations.
        /// </summary>
        private sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>>
        {
            public byte[] EncodeRequest(IReadOnlyList<string> value) { return RemoteAdmin.EncodeRequest(value); }
            public IReadOnlyList<string> DecodeRequest(byte[] bytes) { return RemoteAdmin.DecodeRequest(bytes); }
            public byte[] EncodeReply(IReadOnlyList<string> value) { return RemoteAdmin.EncodeReply(value); }
            public IReadOnlyList<string> DecodeReply(byte[] bytes) { return RemoteAdmin.DecodeReply(bytes); }
        }
        /// <summary>
        /// Registers Apply as the authority handler and ThingTeleportOwner.Apply as the per-peer
        /// owner command. It then adopts the current generation so the next Tick does not clear
        /// state.
        /// </summary>
        internal static void Initialize(ProductRegistration registration)
        {
            operation = CruciblePlugin.Services.Operations.Register(registration, new OperationDescriptor(OperationId, new Version(1, 0)), new Codec(), Apply, null);
            owner = CruciblePlugin.Services.PeerCommands.Register(registration, new OperationDescriptor(OwnerId, new Version(1, 0)), new Codec(), ThingTeleportOwner.Apply);
            generation = CruciblePlugin.Session.Generation;
        }
        internal static bool Run(string[] args)
        {
            // Any verb other than goto or bring returns false, so the command is not handled here.
            // A matching verb always returns true, even when usage is wrong.
            if (args.Length == 0 || (!args[0].Equals("goto", StringComparison.OrdinalIgnoreCase) && !args[0].Equals("bring", StringComparison.OrdinalIgnoreCase))) return false;
            var parsed = CommandParser.Parse(args);
            // Exactly one target argument is accepted, so "goto" alone prints usage. The verb is
            // lowercased because Apply compares it case-sensitively.
            if (args.Length != 2 || parsed.Kind != CommandKind.Action) { Print("teleport_usage"); return true; }
            Submit(new[] { args[0].ToLowerInvariant(), parsed.Target });
            return true;
        }
        internal static void Submit(string[] args)
        {
            // The cap of 16 bounds unanswered requests. Replies reach the player only through
            // Tick.
            if (!Active || pending.Count >= 16) { Print("teleport_unavailable"); return; }
            try { pending.Add(CruciblePlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(OperationId, args, System.Threading.CancellationToken.None)); }
            catch { Print("teleport_unknown"); }
        }
        private static bool Active { get { return Plugin.Ready && CruciblePlugin.IsReady && CruciblePlugin.Session.AuthorityReady && ThingModules.Active(ThingModule.WorldTools); } }
        private static ZNetPeer Sender(AuthorityContext context)
        {
            // A local request has no peer, and a remote sender id must parse as the peer's uid.
            if (context.IsLocal || !long.TryParse(context.SenderId, out var uid)) return null;
            var net = ZNet.instance;
            if (net == null) return null;
            // Only a ready peer with a live connection and a socket counts, so a half-connected
            // peer gives null.
            return net.GetPeers().FirstOrDefault(delegate (ZNetPeer p)
            { return p != null && p.IsReady() && p.m_uid == uid && p.m_rpc != null && p.m_rpc.IsConnected() && p.m_socket != null; });
        }
        /// <summary>
        /// Finds the local or peer character object and checks that it exists, has a position Valid
        /// accepts, is owned by that peer when remote, and does not belong to a dead player. A
        /// player component that cannot be found is not treated as dead. zdo is set even when the
        /// result is false.
        /// </summary>
        private static bool Character(ZNetPeer peer, bool local, out ZDO zdo)
        {
            zdo = local ? Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO() : peer == null ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (zdo == null || zdo.m_uid.IsNone() || !Valid(zdo.GetPosition()) || (!local && zdo.GetOwner() != peer.m_uid)) return false;
            var player = local ? Player.m_localPlayer : ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>();
            return player == null || !player.IsDead();
        }
        /// <summary>
        /// Rechecks a grant against live state when it is created, when the target answers, before
        /// moving, and on every Tick. Every check must pass again, so a caller who disconnects or
        /// loses rights voids the grant.
        /// </summary>
        private static bool Authorize(Grant grant, out ZDO caller, out ZDO target)
        {
            caller = target = null; var net = ZNet.instance; var action = grant.Verb == "goto" ? ThingAction.TeleportTo : ThingAction.Bring;
            if (!Active || !ThingServer.CurrentAuthority || net == null || grant.Generation != CruciblePlugin.Session.Generation) return false;
            // A remote caller must still be listed and connected, keep the host name stored as
            // CallerId, and be an admin or hold the permission for this verb.
            if (!grant.Local && (grant.Caller == null || !grant.Caller.IsReady() || grant.Caller.m_rpc == null || !grant.Caller.m_rpc.IsConnected() || !net.GetPeers().Any(delegate (ZNetPeer p)
            { return p == grant.Caller; }) || grant.Caller.m_socket?.GetHostName() != grant.CallerId || (!net.IsAdmin(grant.CallerId) && !AdminPermissions.Covers(ThingAccess.Of(grant.CallerId), action)))) return false;
            // The target is always a remote peer and must still match the actor id recorded when
            // it was chosen.
            if (!grant.Target.Peer.IsReady() || grant.Target.Peer.m_rpc == null || !grant.Target.Peer.m_rpc.IsConnected() || !net.GetPeers().Any(delegate (ZNetPeer p)
            { return p == grant.Target.Peer; }) || grant.Target.Peer.m_socket?.GetHostName() != grant.Target.Actor.Id) return false;
            // Local callers and server admins count as permitted with no extra rights; other
            // callers bring their granted rights into the rule check.
            var role = net.IsDedicated() ? ThingRole.DedicatedServer : ThingRole.Host; var permitted = grant.Local || net.IsAdmin(grant.CallerId);
            if (!ActionCatalog.Visible(action, ThingModules.StepAside.AdminToolLoaded)
                || !AdminCheck.Permits(AdminCheck.Decide(action, new RequestFacts(
                    role,
                    grant.Local,
                    permitted,
                    false,
                    false,
                    permitted ? AdminRight.None : ThingAccess.Of(grant.CallerId)),
                    Plugin.Settings.Rules()))) return false;
            if (!Character(grant.Caller, grant.Local, out caller) || !Character(grant.Target.Peer, false, out target)) return false;
            // The character ids stored at creation must still match, so a different character id
            // for either peer makes this false.
            return caller.m_uid.ToString() == grant.CallerCharacter && target.m_uid.ToString() == grant.TargetCharacter;
        }
        /// <summary>
        /// Authority handler for two request shapes. A new command has two items, the verb and a
        /// target name. The target's answer has three items: "respond", the token, and "yes" or
        /// "no". The reply is always one translated line.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Apply(AuthorityContext context, IReadOnlyList<string> request)
        {
            if (!Active || !ThingServer.CurrentAuthority) return Reply("teleport_unavailable");
            var sender = Sender(context);
            if (request.Count == 3 && request[0] == "respond")
            {
                // The answer must come from the target peer and character that the grant named, in
                // the same generation, before expiry, with yes or no. Anything else replies
                // expired and leaves the grant for Tick to drop.
                if (sender == null || !grants.TryGetValue(request[1], out var decision) || sender != decision.Target.Peer || sender.m_socket.GetHostName() != decision.Target.Actor.Id || sender.m_characterID.ToString() != decision.TargetCharacter || decision.Generation != context.Session.Generation || Time.realtimeSinceStartup >= decision.Expires || (request[2] != "yes" && request[2] != "no")) return Reply("teleport_expired");
                // The grant is removed before acting, so each token can be answered only once.
                grants.Remove(decision.Token);
                if (request[2] == "no")
                {
                    Notify(decision, "teleport_declined");
                    return Reply("teleport_declined");
                }
                // Move refuses unconsented grants while confirmation is required, so consent is
                // recorded first.
                decision.Consent = true;
                // Rights or characters may have changed during the wait, so they are checked
                // again, and the caller is told if the check fails.
                if (!Authorize(decision, out var respondCaller, out var respondTarget)) { Notify(decision, "teleport_expired"); return Reply("teleport_expired"); }
                return Move(context, decision);
            }
            if (request.Count != 2 || (request[0] != "goto" && request[0] != "bring" || CommandParser.Parse(request).Kind != CommandKind.Action)) return Reply("teleport_usage");
            // A local request uses the fixed caller id "host". A remote caller is an admin only if
            // the context says so and the server also lists its host name.
            var callerId = context.IsLocal ? "host" : sender?.m_socket.GetHostName() ?? ""; var admin = context.IsLocal || (context.IsAdmin && sender != null && ZNet.instance.IsAdmin(callerId));
            // A non-admin needs the specific permission for the verb.
            var action = request[0] == "goto" ? ThingAction.TeleportTo : ThingAction.Bring; if (!context.IsLocal && sender == null || !admin && !AdminPermissions.Covers(ThingAccess.Of(callerId), action)) return Reply("refused_not_admin");
            var online = ThingServer.Online();
            // The name is matched against online players' actors; no match replies unavailable.
            var match = PlayerMatch.Find(request[1].Trim(), online.Select(delegate (OnlinePlayer p)
            { return p.Actor; })); 
            if (match == null) return Reply("teleport_unavailable");
            var selected = online.First(delegate (OnlinePlayer p)
            { return p.Actor.Id == match.Value.Id; });
            // Targeting oneself is refused. Both characters must pass Character now so that their
            // ids can be stored.
            if (selected.Peer == sender || !Character(sender, context.IsLocal, out var caller) || !Character(selected.Peer, false, out var playerCharacter)) return Reply("teleport_unavailable");
            // Expiry example: a grant created at 100.0 s lapses at 130.0 s.
            Grant started = new Grant
            {
                Token = Guid.NewGuid().ToString("N"), Verb = request[0], CallerId = callerId, 
                CallerName = sender?.m_playerName ?? Player.m_localPlayer?.GetPlayerName() ?? "host", 
                Caller = sender, Local = context.IsLocal, Target = selected, Generation = context.Session.Generation, 
                CallerCharacter = caller.m_uid.ToString(), TargetCharacter = playerCharacter.m_uid.ToString(), Expires = Time.realtimeSinceStartup + 30f
            };
            if (!Authorize(started, out var _, out var _)) return Reply("teleport_unavailable");
            // Without the confirmation setting the grant is never stored and moves at once.
            if (!Plugin.Settings.Get(ThingSettings.Moderation.TeleportNeedsTargetConfirmation)) return Move(context, started);
            // A target with an open offer cannot get a second one until the first is answered,
            // expires or is withdrawn.
            if (grants.Count >= 32 || grants.Values.Any(delegate (Grant g)
            { return g.Target.Peer == selected.Peer; })) return Reply("teleport_busy");
            context.MarkDecisionMade(); grants.Add(started.Token, started);
            // The prompt goes to the target's own peer with the token, the verb, a normalized
            // caller name and the target character id.
            return PromptResult(SendOwner(selected.Peer.m_uid, started.Token, new[] { "prompt", started.Token, started.Verb, Reasons.Normalize(started.CallerName), started.TargetCharacter }), started);
        }
        /// <summary>
        /// Re-polls itself through Pending until the send completes. Only a single "shown" reply
        /// keeps the grant; any other outcome drops it, so the target can be offered again.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> PromptResult(Task<OperationResult<IReadOnlyList<string>>> task, Grant grant)
        {
            if (!task.IsCompleted) return OperationExecution<IReadOnlyList<string>>.Pending(delegate { return PromptResult(task, grant); });
            if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded || task.Result.Reply.Count != 1 || task.Result.Reply[0] != "shown")
            {
                // Reading Exception marks a faulted task as observed.
                _ = task.Exception;
                grants.Remove(grant.Token); return Reply("teleport_unknown");
            }
            return Reply("teleport_waiting");
        }
        private static OperationExecution<IReadOnlyList<string>> Move(AuthorityContext context, Grant grant)
        {
            if (!Authorize(grant, out var caller, out var target) || (Plugin.Settings.Get(ThingSettings.Moderation.TeleportNeedsTargetConfirmation) && !grant.Consent)) return Reply("teleport_expired"); 
            // For goto the caller moves to the target; for bring the target moves to the caller.
            // The command goes to the peer that owns the moving character, which is the host's own
            // uid when a local caller uses goto.
            var position = grant.Verb == "goto" ? target.GetPosition() : caller.GetPosition();
            var character = grant.Verb == "goto" ? grant.CallerCharacter : grant.TargetCharacter;
            long targetOwner = grant.Verb == "goto" ? grant.Caller?.m_uid ?? ZNet.GetUID() : grant.Target.Peer.m_uid;
            context.MarkDecisionMade();
            // Coordinates use round-trip invariant text, so the owner gets the exact floats
            // whatever the locale; for example 1.5 is sent as "1.5", never "1,5".
            return MoveResult(SendOwner(targetOwner, grant.Token + ":move", new[] { "move", character, F(position.x), F(position.y), F(position.z) }), grant);
        }
        /// <summary>
        /// Only a single "accepted" reply counts as success. Any other single reply means
        /// unavailable, and a failed or malformed send means unknown. Every outcome is audited and
        /// sent to the caller.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> MoveResult(Task<OperationResult<IReadOnlyList<string>>> task, Grant grant)
        {
            if (!task.IsCompleted) return OperationExecution<IReadOnlyList<string>>.Pending(delegate { return MoveResult(task, grant); });
            string key = "teleport_unknown";
            if (task.Status == TaskStatus.RanToCompletion && task.Result.State == OperationState.Succeeded && task.Result.Reply.Count == 1) key = task.Result.Reply[0] == "accepted" ? "teleport_accepted" : "teleport_unavailable"; _ = task.Exception;
            ThingServer.Audit(new Actor(grant.CallerId, grant.CallerName), grant.Verb == "goto" ? ThingAction.TeleportTo : ThingAction.Bring, grant.Target.Actor, key == "teleport_accepted" ? AuditOutcome.Done : AuditOutcome.Failed, key + "; native acceptance only, arrival not acknowledged"); Notify(grant, key);
            return Reply(key);
        }
        private static Task<OperationResult<IReadOnlyList<string>>> SendOwner(long peer, string key, string[] request)
        {
            return CruciblePlugin.PeerCommandClient.SendAsync<IReadOnlyList<string>, IReadOnlyList<string>>(peer.ToString(CultureInfo.InvariantCulture), OwnerId, key, request, System.Threading.CancellationToken.None);
        }
        /// <summary>
        /// Notices go to the caller's peer, or to this machine for a local caller. A failed notice
        /// is ignored so that it cannot change the reply.
        /// </summary>
        private static void Notify(Grant grant, string key)
        {
            try { ThingNotices.Send(grant.Caller?.m_uid ?? ZNet.GetUID(), key); }
            catch { }
        }
        private static OperationExecution<IReadOnlyList<string>> Reply(string key) { return OperationExecution<IReadOnlyList<string>>.Success(new[] { ThingText.Text(key) }); }
        /// <summary>
        /// Positions must be finite, with |x| and |z| below 12000; y is only required to be finite.
        /// For example, (11999, -500, 0) passes and (12000, 0, 0) fails.
        /// </summary>
        internal static bool Valid(Vector3 p) { return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z) && Mathf.Abs(p.x) < 12000 && Mathf.Abs(p.z) < 12000; }
        private static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static void Print(string key) { Console.instance?.Print(ThingText.Text(key)); }
        /// <summary>
        /// Per-frame housekeeping. A generation change or inactive state must clear everything
        /// before any grant is rechecked.
        /// </summary>
        internal static void Tick()
        {
            // On a new session or when inactive, all state is dropped, outstanding tasks are
            // observed, and the owner side is reset.
            if (generation != CruciblePlugin.Session.Generation || !Active)
            {
                grants.Clear();
                foreach (var task in pending) Observe(task);
                pending.Clear(); ThingTeleportOwner.Reset(); generation = CruciblePlugin.Session.Generation; return;
            }
            // Iterates a copy because entries are removed inside the loop. An expired or no longer
            // authorized offer is withdrawn, and the target peer is told to cancel its prompt;
            // send errors are ignored.
            if (grants.Count > 0)
                foreach (var entry in grants.ToArray())
                    if (Time.realtimeSinceStartup >= entry.Value.Expires || !Authorize(entry.Value, out var _, out var _))
                    {
                        grants.Remove(entry.Key);
                        try { Observe(SendOwner(entry.Value.Target.Peer.m_uid, entry.Key + ":cancel", new[] { "cancel", entry.Key })); }
                        catch { }
                    }
            if (pending.Count > 0)
                foreach (var task in pending.ToArray())
                    if (task.IsCompleted)
                    {
                        pending.Remove(task);
                        // Each reply line of a successful request is shown on the console and
                        // centered on screen.
                        if (task.Status == TaskStatus.RanToCompletion && task.Result.State == OperationState.Succeeded) foreach (var line in task.Result.Reply) { Console.instance?.Print(line); MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, line, 0, null, false, true); }
                        else { _ = task.Exception; Print("teleport_unknown"); }
                    }
            ThingTeleportOwner.Tick();
        }
        /// <summary>
        /// Attaches a fault-only continuation that reads Exception, so abandoned tasks do not raise
        /// unobserved-exception events.
        /// </summary>
        private static void Observe(Task task)
        {
            task.ContinueWith(delegate (Task done)
            { _ = done.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Unregisters both handlers and drops all state. Generation -1 makes a Tick without a new
        /// Initialize clear state again.
        /// </summary>
        internal static void Shutdown()
        {
            operation?.Dispose(); owner?.Dispose(); owner = null; operation = null;
            foreach (var task in pending) Observe(task);
            pending.Clear();
            grants.Clear(); ThingTeleportOwner.Reset(); generation = -1;
        }
    }
}
