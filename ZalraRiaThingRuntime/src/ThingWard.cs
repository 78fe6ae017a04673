/*
 * Lets an admin's client ignore protected-area access checks for the current session once the
 * server confirms it. On the client, Run sets a wanted flag and queues "on" or "off"; Tick sends
 * one request at a time as [verb, character id] through the Crucible request client, applies the
 * reply, and records a confirmation that the HaveLocalAccess postfix consults, with
 * WardStatusSchedule timing periodic "status" checks. On the server, Apply validates the request,
 * decides permission through AdminCheck, and grants or revokes a grant bound to peer, character,
 * player id and generation, which Tick prunes when that binding stops holding. Revision counters
 * discard replies made stale by later commands or resets.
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
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime {
    /// <summary>Lets an admin bypass protected-area access for one session.</summary>
    public static class ThingWard {
        private const string OperationId = "cyribex.thing.ward";
        /// <summary>
        /// What a server grant was issued for; a grant counts as active only while the same peer
        /// object, character id, player id and generation still match.
        /// </summary>
        private sealed class Binding { public ZNetPeer Peer; public string Character=""; public long PlayerId; public long Generation; }
        private static readonly WardOverrideGrants grants = new();
        private static readonly Dictionary<string, Binding> bindings = new(StringComparer.Ordinal);
        private static readonly WardConfirmation confirmation = new();
        private static readonly WardStatusSchedule schedule = new();
        private static IDisposable operation;
        private static Harmony harmony;
        private static volatile bool settingsChanged;
        private static Task<OperationResult<IReadOnlyList<string>>> pending;
        /// <summary>
        /// revision increases on every command and client reset; sentRevision copies it at send
        /// time so a reply is applied only if nothing changed meanwhile.
        /// </summary>
        private static long revision, sentRevision, generation=-1;
        private static double sentAt;
        private static bool wanted;
        private static ZDOID lastUid;
        /// <summary>
        /// character is the local character's ZDO id text; lastUid and lastUidText cache its string
        /// form; queued holds a user verb not yet sent; the sent fields snapshot the request in
        /// flight.
        /// </summary>
        private static string character="", lastUidText, queued="", sentCharacter="", sentVerb="";
        /// <summary>
        /// Delegates encoding and decoding of string-list requests and replies to RemoteAdmin.
        /// </summary>
        private sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>> {
            public byte[] EncodeRequest(IReadOnlyList<string> value) => RemoteAdmin.EncodeRequest(value);
            public IReadOnlyList<string> DecodeRequest(byte[] bytes) => RemoteAdmin.DecodeRequest(bytes);
            public byte[] EncodeReply(IReadOnlyList<string> value) => RemoteAdmin.EncodeReply(value);
            public IReadOnlyList<string> DecodeReply(byte[] bytes) => RemoteAdmin.DecodeReply(bytes);
        }
        public static void Initialize(ProductRegistration registration) {
            generation = CruciblePlugin.Session.Generation; character = CharacterId();
            // Registers Apply as the server-side handler for this operation id at version 1.0.
            operation = CruciblePlugin.Services.Operations.Register(registration, new OperationDescriptor(OperationId, new Version(1,0)), new Codec(), Apply);
            harmony = new Harmony("com.cyribex.thing.ward");
            harmony.Patch(AccessTools.Method(typeof(PrivateArea), nameof(PrivateArea.HaveLocalAccess)),
                postfix: new HarmonyMethod(typeof(ThingWard), nameof(AfterLocalAccess)));
            // The handler only raises a flag; Tick reacts to it on its next run.
            if (Plugin.Settings != null) Plugin.Settings.Changed += OnSettingsChanged;
        }
        private static void OnSettingsChanged() { settingsChanged = true; }
        public static bool Run(string[] args) {
            // False means the arguments are not a ward command; true means handled, even when only
            // usage or an error was printed.
            if (args.Length == 0 || !args[0].Equals("ward", StringComparison.OrdinalIgnoreCase)) return false;
            if (args.Length > 2 || args.Length == 2 && !args[1].Equals("on", StringComparison.OrdinalIgnoreCase) && !args[1].Equals("off", StringComparison.OrdinalIgnoreCase)) { Print("ward_usage"); return true; }
            if (operation == null || !ThingModules.Active(ThingModule.WorldTools) || CharacterId().Length == 0 || !Connected()) { Print("ward_unavailable"); return true; }
            long currentGeneration = CruciblePlugin.Session.Generation; string currentCharacter = CharacterId();
            // A new session clears client and server state; a changed character clears only client
            // state.
            if (generation != currentGeneration) { Reset(); generation = currentGeneration; character = currentCharacter; }
            else if (character != currentCharacter) { ResetClient(); character = currentCharacter; }
            // A bare "ward" toggles, for example wanted false becomes true and "on" is queued.
            wanted = args.Length == 1 ? !wanted : args[1].Equals("on", StringComparison.OrdinalIgnoreCase);
            revision++; queued = wanted ? "on" : "off";
            // Turning off drops the local confirmation at once, so the postfix stops allowing
            // access before the server replies.
            if (!wanted) { confirmation.Clear(); schedule.Clear(); }
            return true;
        }
        private static OperationExecution<IReadOnlyList<string>> Apply(AuthorityContext context, IReadOnlyList<string> request) {
            // Rejects unless running as an active server, and when the caller's session generation
            // differs from the live one.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !ThingServer.Active || !ThingModules.ProductActive(out _)
                || Plugin.Settings == null || context.Session.Generation != CruciblePlugin.Session.Generation)
                return OperationExecution<IReadOnlyList<string>>.Rejected("ThingInactive");
            // A request is exactly [verb, character id], with "status" as a read-only verb.
            if (request.Count != 2 || request[0] != "on" && request[0] != "off" && request[0] != "status")
                return OperationExecution<IReadOnlyList<string>>.Rejected("MalformedWard");
            // A remote sender is found by parsing SenderId as a peer uid among ready peers; local
            // calls and unmatched senders leave peer null.
            ZNetPeer peer = !context.IsLocal && long.TryParse(context.SenderId, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long uid) ? ZNet.instance.GetPeers().FirstOrDefault(p => p != null && p.IsReady() && p.m_uid == uid) : null;
            // The id is "host" for local calls, otherwise the peer's host name, or empty when no
            // peer was found.
            string id = context.IsLocal ? "host" : peer?.m_socket?.GetHostName() ?? "";
            // Because && binds tighter than ||, local calls count as admin while remote ones need
            // context.IsAdmin, a non-empty id and the ZNet admin list.
            bool admin = context.IsLocal || context.IsAdmin && id.Length > 0 && ZNet.instance.IsAdmin(id);
            ThingRole role = ZNet.instance.IsDedicated() ? ThingRole.DedicatedServer : ZNet.instance.GetPeers().Count > 0 ? ThingRole.Host : ThingRole.SinglePlayer;
            // Admins pass AdminRight.None; others pass their configured ThingAccess rights.
            Verdict verdict = AdminCheck.Decide(ThingAction.WardOverride, new RequestFacts(role,
                context.IsLocal, admin, false, false, admin ? AdminRight.None : ThingAccess.Of(id)), Plugin.Settings.Rules());
            // A denial also revokes any existing grant and replies "off" with the verdict's text
            // key.
            if (!AdminCheck.Permits(verdict)) { context.MarkDecisionMade(); Revoke(id); return OperationExecution<IReadOnlyList<string>>.Success(new[] { "off", request[1], AdminCheck.TextKey(verdict) }); }
            // The requested character id must match the resolved player's own, otherwise any grant
            // is revoked.
            if (!Resolve(id, peer, out Player player) || CharacterId(player) != request[1]) { context.MarkDecisionMade(); Revoke(id); return OperationExecution<IReadOnlyList<string>>.Success(new[] { "off", request[1], "ward_unavailable" }); }
            context.MarkDecisionMade();
            Actor actor = new(id, player.GetPlayerName());
            // A "status" request changes nothing and only reports.
            if (request[0] == "off") { Revoke(id); ThingServer.Audit(actor, ThingAction.WardOverride, default, AuditOutcome.Done, "session override off"); }
            else if (request[0]=="on") { grants.Grant(id); bindings[id]=new Binding{Peer=peer,Character=request[1],PlayerId=player.GetPlayerID(),Generation=context.Session.Generation}; ThingServer.Audit(actor, ThingAction.WardOverride, default, AuditOutcome.Done, "session override on"); }
            // Active is recomputed from the stored binding, so for example a status request from a
            // reconnected peer object reports off even though a grant for the id remains.
            bool active = grants.Has(id) && bindings.TryGetValue(id, out Binding binding) && ReferenceEquals(binding.Peer, peer) && binding.Generation == context.Session.Generation && binding.Character == request[1] && binding.PlayerId == player.GetPlayerID();
            return OperationExecution<IReadOnlyList<string>>.Success(new[] { active ? "on" : "off", request[1], active ? "ward_on" : "ward_off" });
        }
        /// <summary>
        /// The local host resolves to the local player on a non-dedicated server; a remote peer
        /// must be ready, connected, still listed and have a host name equal to the id, and its
        /// player is found through its character ZDO.
        /// </summary>
        private static bool Resolve(string id, ZNetPeer peer, out Player player) {
            player=null; ZNet net=ZNet.instance; if (!net || !net.IsServer() || id.Length==0) return false;
            if (peer == null) { if (id != "host" || net.IsDedicated()) return false; player=Player.m_localPlayer; }
            else if (!peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected() || peer.m_socket == null
                || !net.GetPeers().Any(p => ReferenceEquals(p,peer)) || peer.m_socket.GetHostName() != id) return false;
            else player=ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>();
            // A resolved player also needs a nonzero player id and a valid character id.
            return player && player.GetPlayerID() != 0 && CharacterId(player).Length > 0;
        }
        public static void Tick() {
            long currentGeneration = CruciblePlugin.Session.Generation; string currentCharacter = CharacterId();
            if (generation != currentGeneration) { Reset(); generation = currentGeneration; character = currentCharacter; }
            // The predicate returns true for grants that still hold; ids returned by Prune lose
            // their binding and are audited as revoked.
            if (ZNet.instance && ZNet.instance.IsServer()) foreach (string id in grants.Prune(id => {
                if (Plugin.Settings == null || !Plugin.Settings.Get(ThingSettings.World.WardOverrideAllowed) || !ThingServer.Active
                    || !ThingModules.ProductActive(out _) || !bindings.TryGetValue(id, out Binding binding)
                    || binding.Generation != currentGeneration || binding.Peer != null
                    && (!ZNet.instance.IsAdmin(id) && !AdminPermissions.Covers(ThingAccess.Of(id), ThingAction.WardOverride)))
                    return false;
                return Resolve(id, binding.Peer, out Player player) && CharacterId(player) == binding.Character
                    && player.GetPlayerID() == binding.PlayerId;
            })) { bindings.Remove(id); ThingServer.Audit(new Actor(id, ""), ThingAction.WardOverride, default, AuditOutcome.Done, "session override revoked"); }
            // The client part resets and stops when the character changes, the module is off or
            // the connection is down.
            if (character != currentCharacter || !ThingModules.Active(ThingModule.WorldTools) || !Connected()) { ResetClient(); character=currentCharacter; return; }
            if (settingsChanged) {
                settingsChanged = false;
                // If the override is no longer allowed the confirmation is dropped at once; either
                // way a status check is requested.
                if (Plugin.Settings == null || !Plugin.Settings.Get(ThingSettings.World.WardOverrideAllowed)) confirmation.Clear();
                schedule.Request();
            }
            double now = Time.realtimeSinceStartupAsDouble;
            if (pending?.IsCompleted == true) {
                Task<OperationResult<IReadOnlyList<string>>> finished=pending; pending=null;
                // Replies to a superseded revision or a different character are discarded unread.
                if (sentRevision == revision && sentCharacter == character) {
                    IReadOnlyList<string> result = finished.Status == TaskStatus.RanToCompletion && finished.Result.State == OperationState.Succeeded ? finished.Result.Reply : null;
                    // A usable reply is [state, character id, text key] for this character.
                    if (result != null && result.Count == 3 && result[1] == character && (result[0] == "on" || result[0] == "off")) {
                        // The confirmation is stamped with the send time, not the receive time.
                        if (wanted && result[0] == "on") { confirmation.Confirm(generation, character, sentAt); schedule.Confirmed(sentAt); }
                        else { wanted = false; confirmation.Clear(); schedule.Clear(); }
                        // Routine status replies are printed only when they turn the override off.
                        if (sentVerb != "status" || result[0] == "off") Print(result[2]);
                    } else { wanted = false; confirmation.Clear(); schedule.Clear(); Print("ward_unavailable"); }
                }
            }
            // Only one request may be in flight at a time.
            if (pending != null) return;
            // A user verb takes precedence over a scheduled status check.
            string verb = queued.Length > 0 ? queued : schedule.Due(wanted, now) ? "status" : "";
            if (verb.Length == 0) return;
            queued = "";
            sentVerb = verb; sentCharacter = character; sentRevision = revision; sentAt = now; schedule.Sent();
            pending = CruciblePlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(OperationId,
                new[] { verb, character }, CancellationToken.None);
        }
        /// <summary>
        /// Only turns a denied result into allowed, never the reverse, and needs a confirmation for
        /// the current generation and character.
        /// </summary>
        private static void AfterLocalAccess(ref bool __result) {
            if (!__result && wanted && ThingModules.Active(ThingModule.WorldTools) && Connected()
                && Plugin.Settings?.Get(ThingSettings.World.WardOverrideAllowed) == true
                && confirmation.Allows(CruciblePlugin.Session.Generation, CharacterId(), Time.realtimeSinceStartupAsDouble)) __result = true;
        }
        private static string CharacterId() { return CharacterId(Player.m_localPlayer); }
        private static string CharacterId(Player player) {
            if (!player) return ""; ZNetView view = player.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return "";
            // Caches the ZDOID string so repeated calls reuse it until the id changes.
            ZDOID uid = view.GetZDO().m_uid; if (lastUidText == null || uid != lastUid) { lastUid = uid; lastUidText = uid.ToString(); } return lastUidText;
        }
        private static bool Connected() {
            ZNet net = ZNet.instance; if (!net) return false;
            // On the server, connected means a local player exists.
            if (net.IsServer()) return Player.m_localPlayer;
            ZNetPeer peer = net.GetServerPeer();
            return peer != null && peer.IsReady() && peer.m_rpc != null && peer.m_rpc.IsConnected();
        }
        private static void Revoke(string id) { grants.Revoke(id); bindings.Remove(id); }
        private static void Print(string key) { Console.instance?.Print(ThingText.Text(key)); }
        /// <summary>
        /// Increasing revision and dropping pending ensure any reply still in flight is ignored.
        /// </summary>
        private static void ResetClient() { confirmation.Clear(); schedule.Clear(); pending=null; wanted=false; queued=""; revision++; }
        private static void Reset() { ResetClient(); grants.Clear(); bindings.Clear(); }
        public static void Shutdown() {
            if (Plugin.Settings != null) Plugin.Settings.Changed -= OnSettingsChanged;
            // Reset also clears server grants; generation -1 makes the next Tick treat the session
            // as new.
            settingsChanged = false; operation?.Dispose(); operation=null; harmony?.UnpatchSelf(); harmony=null; Reset(); generation=-1; character="";
        }
    }
}
