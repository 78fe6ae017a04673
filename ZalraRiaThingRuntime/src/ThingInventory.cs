/*
 * Moves one inventory item from an online player to an admin, or deletes it, through an escrow
 * that is saved to a journal so it can survive restarts and lost replies. Apply runs on the
 * server. It checks the caller, asks the target's client to reserve the item by slot and digest,
 * journals a Prepared record and stages a sealed, server-owned pickup near the receiver. It then
 * asks the target's client to commit the removal. ApplyOwner is the client-side handler: it
 * answers reserve, commit, destroy, deliver and forget commands against the local player and keeps
 * a receipt in the character's custom data. Tick resumes each journaled record by its state until
 * the clients confirm they forgot the token, and Initialize creates the journal that Tick and the
 * take and delete paths read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Moderation;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime
{
    /// <summary>
    /// Holds static state for two roles. The ledger, journal, armedDeletes and recovering serve the
    /// server side (Apply and Tick). The reserved and retiredSource collections serve the owning
    /// client (ApplyOwner). On a host that also plays, both roles run in one process and share
    /// these fields.
    /// </summary>
    internal static class ThingInventory
    {
        /// <summary>
        /// Apply is registered as the admin operation under this id with version 1.0. OwnerId, with
        /// version 3.0, is the peer command that Send targets on every client call.
        /// </summary>
        internal const string OperationId = "cyribex.thing.inventory";
        internal const string OwnerId = "cyribex.thing.inventory_owner";
        /// <summary>
        /// This ZDO string key on a staged pickup holds the bare token. Release and recovery later
        /// rewrite it to "available:" plus the token, and Pickup matches either value.
        /// </summary>
        internal const string Seal = "miteRen.Thing.Escrow";
        /// <summary>
        /// A boolean flag that Stage sets on every staged pickup's ZDO next to the seal.
        /// </summary>
        internal const string Distinct = "miteRen.Thing.Distinct";
        /// <summary>
        /// The key in the player's m_customData that holds the one receipt a character may carry.
        /// While it is present, Reserve refuses new reservations and CommitOwner answers from the
        /// stored receipt.
        /// </summary>
        private const string Receipt = "miteRen.Thing.EscrowReceipt";
        /// <summary>
        /// Caps the serialized item in WriteItem and ValidatePayload. An 8192-byte item becomes
        /// 10924 base64 characters, which stays under the 16384-byte line cap in Codec.
        /// </summary>
        private const int MaxBytes = 8192;
        /// <summary>
        /// Server-side phase tracking per token. BeginTake and BeginDelete return null while a
        /// conflicting move is open, and Apply answers "busy" in that case.
        /// </summary>
        private static readonly TransferLedger ledger = new TransferLedger();
        /// <summary>
        /// Client side: the tokens whose forget has been handled. Reserve, CommitOwner and Destroy
        /// refuse any token in this set.
        /// </summary>
        private static readonly HashSet<string> retiredSource = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Client side: maps each token to the item instance and the base64 bytes it had when it
        /// was reserved. Matches uses this to require the exact same instance.
        /// </summary>
        private static readonly Dictionary<string, Reservation> reserved = new Dictionary<string, Reservation>(StringComparer.Ordinal);
        /// <summary>
        /// Server side: delete requests that have a client reservation but no journal record yet,
        /// waiting for the confirming delete request that carries their token.
        /// </summary>
        private static readonly Dictionary<string, Work> armedDeletes = new Dictionary<string, Work>(StringComparer.Ordinal);
        /// <summary>
        /// Server side: the in-memory Work for each journaled token. Tick iterates it, and an entry
        /// leaves only once the token is forgotten on the client side.
        /// </summary>
        private static readonly Dictionary<string, Work> recovering = new Dictionary<string, Work>(StringComparer.Ordinal);
        private static IDisposable operation;
        private static IDisposable owner;
        private static InventoryEscrowJournal journal;
        private static CyribexLog log;
        /// <summary>
        /// -1 means no session has been seen, both before Initialize and after Shutdown. Tick and
        /// ApplyOwner compare it with the live session generation.
        /// </summary>
        private static long generation = -1;
        /// <summary>
        /// The generation for which retiredSource is valid. ApplyOwner clears the set whenever this
        /// differs from the current generation.
        /// </summary>
        private static long retiredGeneration = -1;
        /// <summary>
        /// The world uid whose journal has been loaded into recovering. The value 0 forces the next
        /// eligible Tick to load the journal again.
        /// </summary>
        private static long recoveryWorld;
        /// <summary>
        /// The unscaled time before which Tick skips recovery.
        /// </summary>
        private static float nextRecovery;
        /// <summary>
        /// Set when loading the journal threw. Apply then refuses take and delete even if
        /// recoveryWorld happens to match.
        /// </summary>
        private static bool recoveryBlocked;

        /// <summary>
        /// Registers Apply as the admin-facing operation and ApplyOwner as the per-client peer
        /// command, both with the same line-list Codec. The journal is placed in an
        /// inventory-escrow subfolder of the data folder.
        /// </summary>
        internal static void Initialize(ProductRegistration registration, CyribexLog logger)
        {
            log = logger;
            journal = new InventoryEscrowJournal(Path.Combine(ThingPaths.DataFolder, "inventory-escrow"));
            ThingInventoryPickup.Initialize();
            operation = CruciblePlugin.Services.Operations.Register(
                registration,
                new OperationDescriptor(OperationId, new Version(1, 0)),
                new Codec(),
                Apply);
            owner = CruciblePlugin.Services.PeerCommands.Register(
                registration,
                new OperationDescriptor(OwnerId, new Version(3, 0)),
                new Codec(),
                ApplyOwner);
            // Recording the generation here keeps the first Tick from wiping state as if the
            // session had changed. ApplyOwner also rejects contexts whose generation differs from
            // this value.
            generation = CruciblePlugin.Session.Generation;
        }

        /// <summary>
        /// A generation change drops all in-memory state. Resetting recoveryWorld makes the journal
        /// load again.
        /// </summary>
        internal static void Tick()
        {
            // The delivery helper ticks on every call, before any server or readiness check.
            ThingInventoryDelivery.Tick();
            // When the plugin is not ready, -1 is used. Losing the session therefore clears state
            // once, and the next session clears it again on arrival.
            long current = CruciblePlugin.IsReady ? CruciblePlugin.Session.Generation : -1;
            if (generation != current)
            {
                ledger.Clear();
                reserved.Clear();
                armedDeletes.Clear();
                recovering.Clear();
                recoveryWorld = 0;
                generation = current;
            }
            // Only an active server with authority ready goes past this point. Clients and
            // non-authoritative hosts stop here after the generation check.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ThingServer.Active ||
                !CruciblePlugin.Session.AuthorityReady || Time.unscaledTime < nextRecovery)
            {
                return;
            }
            // Recovery runs at most every 2 seconds.
            nextRecovery = Time.unscaledTime + 2;

            long world = ZNet.instance.GetWorldUID();
            // A new world, or recoveryWorld reset to 0, makes this pass load the journal for the
            // current world.
            if (world != recoveryWorld)
            {
                try
                {
                    // Each journaled record becomes a fresh Work through Recovery, which replaces
                    // any in-memory entry with the same token.
                    foreach (EscrowRecord record in journal.LoadAll(world))
                    {
                        recovering[record.Token] = Recovery(record);
                    }
                    recoveryWorld = world;
                    recoveryBlocked = false;
                }
                catch (Exception error)
                {
                    // The world is left unmarked, so loading is retried on the next pass. Take and
                    // delete answer "busy" until then.
                    recoveryBlocked = true;
                    log?.Warning("Thing inventory recovery refused: " + error.GetType().Name);
                    return;
                }
            }
            // A snapshot is iterated because Recover may remove entries from recovering during the
            // loop.
            foreach (Work work in recovering.Values.ToArray())
            {
                // Work is skipped until its resume time has passed and its previous request has
                // finished.
                if (Time.unscaledTime < work.ResumeAt || work.Task != null && !work.Task.IsCompleted) continue;
                try
                {
                    // A Recover that throws leaves its Work in recovering, so it is retried on a
                    // later pass.
                    Recover(work);
                }
                catch (Exception error)
                {
                    log?.Warning("Thing inventory escrow " + work.Token + " retained: " + error.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Registrations are disposed before state is cleared, so no new requests arrive mid-reset.
        /// </summary>
        internal static void Shutdown()
        {
            operation?.Dispose();
            owner?.Dispose();
            owner = null;
            operation = null;
            ledger.Clear();
            reserved.Clear();
            armedDeletes.Clear();
            recovering.Clear();
            // Resetting these makes the next Initialize and Tick treat the session as new and
            // reload the journal.
            recoveryWorld = 0;
            generation = -1;
            ThingInventoryDelivery.Shutdown();
            ThingInventoryPickup.Shutdown();
            log = null;
        }

        /// <summary>
        /// Handles admin requests. The shapes are ["claim", token], ["release", token], ["view",
        /// platform], ["take" or "delete", platform, slot] and ["delete", platform, slot, token],
        /// where the last confirms an armed delete. Each reply is a short list of lines, or a
        /// Pending continuation that the framework polls again.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Apply(AuthorityContext context, IReadOnlyList<string> request)
        {
            // Any failed check answers "denied". This includes a context from an older session
            // generation and a caller that Caller cannot resolve.
            if (!Plugin.Ready || ZNet.instance == null || !ZNet.instance.IsServer() || !ThingServer.Active ||
                !ThingModules.ProductActive(out ConfigBlockReason _) ||
                !CruciblePlugin.Session.AuthorityReady || context.Session.Generation != CruciblePlugin.Session.Generation ||
                !Caller(context, out string adminId, out string adminName, out bool full))
            {
                return Done("denied");
            }

            // Claims are checked against the journaled admin id in Claim, before any permission or
            // target lookup.
            if (request.Count == 2 && request[0] == "claim")
            {
                return Claim(context, adminId, request[1]);
            }
            if (request.Count == 2 && request[0] == "release")
            {
                ItemMove move = ledger.Find(request[1]);
                // Only the admin who armed a delete can release it.
                if (move != null && move.AdminId == adminId && move.Phase == TransferPhase.DeleteArmed)
                {
                    ledger.Fail(request[1]);
                    armedDeletes.Remove(request[1]);
                }
                // The reply is "released" whether or not a move was actually dropped.
                return Done("released");
            }

            if (request.Count < 2 || request[0] != "view" && request[0] != "take" && request[0] != "delete")
            {
                return Done("denied");
            }
            // The first word maps to the permission that is checked. "view" needs InventoryView,
            // "take" needs InventoryTake and "delete" needs InventoryDelete.
            ThingAction action = request[0] == "view" ? ThingAction.InventoryView :
                request[0] == "take" ? ThingAction.InventoryTake : ThingAction.InventoryDelete;
            // Callers with full rights skip the per-action permission table.
            if (!full && !AdminPermissions.Covers(ThingAccess.Of(adminId), action))
            {
                return Done("denied");
            }
            // Idle ledger moves for this admin are released, except the delete this request
            // confirms.
            ledger.ReleaseIdle(adminId, request.Count == 4 && request[0] == "delete" ? request[3] : null);

            string platform = request[1];
            // Admins cannot target themselves.
            if (!GameListIdentity.Valid(platform) || platform == adminId)
            {
                return Done("denied");
            }
            OnlinePlayer target = ThingServer.Online().FirstOrDefault(p => p.Actor.Id == platform);
            // A missing player yields the default entry with no peer.
            if (target.Peer == null)
            {
                return Done("offline");
            }
            // The character is the target's ZDO id as text, for example "123:45". An empty string
            // means the peer has no character object yet.
            string character = CharacterOf(target.Peer);
            if (character.Length == 0)
            {
                return Done("missing");
            }
            Actor actor = new Actor(adminId, adminName);

            // A view sends a snapshot request to the target's client and needs no token, journal
            // or ledger entry.
            if (request[0] == "view" && request.Count == 2)
            {
                context.MarkDecisionMade();
                Work view = new Work
                {
                    Kind = "view",
                    Admin = actor,
                    Target = target.Actor,
                    Task = Send(target.Peer.m_uid, "view-" + character + ":" + Guid.NewGuid().ToString("N"), "snapshot", character)
                };
                return Poll(view);
            }

            // From here on, only take and delete continue. Both depend on the journal state of the
            // current world.
            long world = ZNet.instance.GetWorldUID();
            // Take and delete wait until the journal for this world is loaded. Viewing does not.
            if (recoveryWorld != world)
            {
                return Done("busy");
            }
            // Only one open escrow is allowed per target or admin.
            if (recoveryBlocked ||
                recovering.Values.Any(w => (w.Record.State == EscrowState.CommitRequested ||
                    w.Record.State == EscrowState.Committed || w.Record.State == EscrowState.ClaimRequested ||
                    w.Record.State == EscrowState.DeleteRequested) &&
                    (w.Target.Id == platform || w.Admin.Id == adminId)))
            {
                return Done("busy");
            }

            // A missing slot text parses as "" and is refused. So is a slot without identity,
            // meaning one without durability and digest.
            ItemSlot slot = new ItemSlot();
            if (!ItemSlot.TryParse(request.Count > 2 ? request[2] : "", out slot) || !slot.HasIdentity)
            {
                return Done("missing");
            }
            if (request[0] == "delete" && request.Count == 4)
            {
                return Confirm(context, actor, target.Actor, target.Peer.m_uid, character, slot, request[3]);
            }
            if (request.Count != 3)
            {
                return Done("denied");
            }

            // The token is a 32-character lowercase hex Guid, which is the form ValidToken accepts
            // on the client.
            string token = Guid.NewGuid().ToString("N");
            if (request[0] == "delete")
            {
                // A first delete request only arms the delete by asking the target to reserve the
                // item. Nothing is journaled and nothing is removed until the confirming request
                // arrives.
                if (ledger.BeginDelete(adminId, platform, slot, token) == null)
                {
                    return Done("busy");
                }
                context.MarkDecisionMade();
                Work delete = new Work
                {
                    Kind = "arm-delete",
                    Token = token,
                    Slot = slot,
                    Admin = actor,
                    Target = target.Actor,
                    TargetUid = target.Peer.m_uid,
                    TargetCharacter = character,
                    Task = Send(target.Peer.m_uid, token + ":reserve-delete", "reserve", token, slot.Text, character)
                };
                return Poll(delete);
            }

            // The receiver is resolved before the ledger move begins, so an admin without a live
            // character fails without holding a move.
            if (!Receiver(adminId, out long receiverUid, out string receiverCharacter))
            {
                return Done("failed");
            }
            if (ledger.BeginTake(adminId, platform, slot, token) == null)
            {
                return Done("busy");
            }
            context.MarkDecisionMade();
            // Step 0 of a take is the reservation request. Poll moves the take to step 1 once it
            // has journaled and staged the item.
            Work work = new Work
            {
                Kind = "take",
                Token = token,
                Slot = slot,
                Admin = actor,
                Target = target.Actor,
                AdminUid = receiverUid,
                AdminCharacter = receiverCharacter,
                TargetUid = target.Peer.m_uid,
                TargetCharacter = character,
                Task = Send(target.Peer.m_uid, token + ":reserve", "reserve", token, slot.Text, character)
            };
            return Poll(work);
        }

        /// <summary>
        /// Turns an armed delete into a journaled destroy. The ledger move must belong to this
        /// admin and target, be a delete, and point at the same slot that was armed.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Confirm(
            AuthorityContext context,
            Actor admin,
            Actor target,
            long targetUid,
            string character,
            ItemSlot slot,
            string token)
        {
            ItemMove move = ledger.Find(token);
            if (move == null || move.AdminId != admin.Id || move.TargetId != target.Id || !move.Delete || !move.Slot.Same(slot))
            {
                return Done("failed");
            }
            Work recoveryDelete;
            // When recovery already owns this token's delete, the caller only polls it and never
            // sends a second destroy.
            if (recovering.TryGetValue(token, out recoveryDelete) && recoveryDelete.Kind == "destroy")
            {
                context.MarkDecisionMade();
                return PollDelete(recoveryDelete);
            }
            Work work;
            // The target's character ZDO must be the same one seen when the delete was armed, and
            // the ledger must accept the confirmation.
            if (!armedDeletes.TryGetValue(token, out work) || work.TargetCharacter != character || !ledger.ConfirmDelete(token))
            {
                return Done("failed");
            }
            context.MarkDecisionMade();
            // The work becomes a destroy and takes the current peer uid in place of the one stored
            // when it was armed.
            work.Kind = "destroy";
            work.TargetUid = targetUid;
            // DeleteRequested is journaled before the destroy request is sent, so an interrupted
            // delete resumes through recovery. If saving the journal fails, the delete is
            // abandoned before anything is sent.
            work.Record = new EscrowRecord(ZNet.instance.GetWorldUID(), token, admin.Id, target.Id,
                slot, work.Payload, "", EscrowState.DeleteRequested, work.SourceCharacter, "");
            try { journal.Save(work.Record); }
            catch
            {
                ledger.Fail(token);
                armedDeletes.Remove(token);
                return Done("failed");
            }
            armedDeletes.Remove(token);
            recovering[token] = work;
            work.Task = Delete(work);
            // ResumeAt keeps Tick from resending for 15 seconds while this request polls the
            // destroy reply.
            work.ResumeAt = Time.unscaledTime + 15;
            return PollDelete(work);
        }

        /// <summary>
        /// Advances one request. It returns Pending with itself as continuation while the request
        /// task runs, then branches on Kind and Step.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Poll(Work work)
        {
            if (work.Task != null && !work.Task.IsCompleted)
            {
                return OperationExecution<IReadOnlyList<string>>.Pending(() => Poll(work));
            }
            // In-memory work from an older generation cannot be trusted, so it is reported as
            // failed.
            if (generation != CruciblePlugin.Session.Generation)
            {
                // The journal record is kept, and the next generation's recovery resumes it.
                return Finish(work, "failed", AuditOutcome.Failed, "session changed; escrow retained");
            }
            // A take whose record already reached Released or beyond was completed by recovery, so
            // the result is reported without auditing it again.
            if (work.Kind == "take" && work.Record != null &&
                work.Record.State >= EscrowState.Released && work.Record.State != EscrowState.Cancelled)
            {
                return Done("dropped");
            }
            if (work.Kind == "claim")
            {
                return PollClaim(work);
            }
            if (work.Kind == "destroy")
            {
                return PollDelete(work);
            }

            // A null reply means no usable answer, and each branch below treats it as a failure or
            // as pending.
            IReadOnlyList<string> reply = ReplyOf(work.Task);
            if (work.Kind == "view")
            {
                // A view succeeds only when the target replied with an "items" list or "empty".
                // That list is then passed straight back to the admin.
                if (reply == null || reply.Count == 0 || reply[0] != "items" && reply[0] != "empty")
                {
                    return Finish(work, "failed", AuditOutcome.Failed, "view");
                }
                ThingServer.Audit(work.Admin, ThingAction.InventoryView, work.Target, AuditOutcome.Done, "view");
                return OperationExecution<IReadOnlyList<string>>.Success(reply);
            }

            if (work.Kind == "take" && work.Step == 0)
            {
                // The reservation reply must be ["reserved", token, base64 payload, player id].
                // The id must be a nonzero integer, and the payload must decode to an item
                // matching the requested slot.
                if (reply == null || reply.Count != 4 || reply[0] != "reserved" || reply[1] != work.Token ||
                    !long.TryParse(reply[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long sourceId) ||
                    sourceId == 0 || !ValidatePayload(reply[2], work.Slot, out ItemDrop.ItemData image))
                {
                    ledger.Fail(work.Token);
                    return Finish(work, "missing", AuditOutcome.Failed, "reservation refused; source untouched");
                }
                // From here on, SourceCharacter holds the source's numeric player id.
                // TargetCharacter holds its ZDO id text.
                work.Payload = reply[2];
                work.SourceCharacter = reply[3];
                ItemDrop staged = null;
                try
                {
                    // The target's character must still carry the player id reported with the
                    // reservation. First throws if the target peer left, and the catch below
                    // handles that.
                    ZDO sourceObject = ZDOMan.instance.GetZDO(ZNet.instance.GetPeers().First(p => p.m_uid == work.TargetUid).m_characterID)
                        ?? throw new InvalidOperationException("Source character changed");
                    if (sourceObject.GetLong(ZDOVars.s_playerID, 0) != sourceId)
                    {
                        throw new InvalidOperationException("Source character changed");
                    }
                    // The admin must still be resolvable to the same character ZDO that Apply
                    // recorded, or the pickup would be staged at the wrong player.
                    if (!Receiver(work.Admin.Id, out long stagingUid, out string stagingCharacter) ||
                        stagingCharacter != work.AdminCharacter)
                    {
                        throw new InvalidOperationException("Receiver changed");
                    }
                    // The journal holds a Prepared record before the pickup exists. If the server
                    // stops between these steps, recovery cancels Prepared records and destroys any
                    // pickup found by its seal.
                    work.Record = new EscrowRecord(ZNet.instance.GetWorldUID(), work.Token, work.Admin.Id, work.Target.Id,
                        work.Slot, work.Payload, "", EscrowState.Prepared, work.SourceCharacter, "");
                    journal.Save(work.Record);
                    // Stage places the sealed pickup at the receiver's position. If it throws, the
                    // catch below cancels the Prepared record.
                    staged = Stage(image, work.AdminUid, work.Token);
                    // CommitRequested stores the pickup's ZDO id as "user:serial", which Pickup parses
                    // first before falling back to a seal scan.
                    Persist(work, EscrowState.CommitRequested, staged.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
                }
                catch (Exception error)
                {
                    if (staged != null)
                    {
                        DestroyPickup(staged.GetComponent<ZNetView>()?.GetZDO());
                    }
                    // Once a record was journaled, the cancelled record stays in recovery so the
                    // source reservation is still forgotten later.
                    if (work.Record != null)
                    {
                        work.Record = Cancel(work.Record);
                        recovering[work.Token] = work;
                    }
                    ledger.Fail(work.Token);
                    return Finish(work, "failed", AuditOutcome.Failed,
                        "delivery escrow refused: " + error.GetType().Name + "; source untouched");
                }
                // Step 1 means a commit request is in flight. The 15-second ResumeAt keeps Tick
                // from sending a second commit while Poll waits on this one.
                work.Step = 1;
                work.ResumeAt = Time.unscaledTime + 15;
                recovering[work.Token] = work;
                work.Task = Commit(work);
                return Poll(work);
            }

            if (work.Kind == "take" && work.Step == 1)
            {
                // A "committed" reply echoing token, digest and player id means the client removed
                // the item and saved. The pickup is then released for claiming.
                if (Accepted(work, reply))
                {
                    Persist(work, EscrowState.Committed);
                    Release(work);
                    return Finish(work, "dropped", AuditOutcome.Done, Detail(work.Slot, "server pickup"));
                }
                // An "unchanged" reply means the client refused and recorded that refusal. Cancel
                // destroys the staged pickup, and the ledger move fails.
                if (Unchanged(work, reply))
                {
                    work.Record = Cancel(work.Record);
                    work.Task = null;
                    work.ResumeAt = 0;
                    ledger.Fail(work.Token);
                    return Finish(work, "missing", AuditOutcome.Failed, "source unchanged; escrow cancelled");
                }
                // With no clear answer, the work stays in recovery. Tick resends the commit until
                // the source answers.
                work.Task = null;
                work.ResumeAt = 0;
                return Finish(work, "busy", AuditOutcome.Failed,
                    "source decision pending; sealed delivery retained " + work.Token);
            }

            // Arming only validates that the reserved item exists. The work is parked in
            // armedDeletes without a journal record.
            if (work.Kind == "arm-delete")
            {
                if (reply == null || reply.Count != 4 || reply[0] != "reserved" || reply[1] != work.Token ||
                    !long.TryParse(reply[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long sourceId) ||
                    sourceId == 0 || !ValidatePayload(reply[2], work.Slot, out _))
                {
                    ledger.Fail(work.Token);
                    return Done("missing");
                }
                work.Payload = reply[2];
                work.SourceCharacter = reply[3];
                work.Task = null;
                // Armed deletes whose ledger entry has left the DeleteArmed phase are pruned
                // before the new one is added.
                foreach (string stale in armedDeletes.Keys.Where(t => ledger.Find(t)?.Phase != TransferPhase.DeleteArmed).ToArray())
                {
                    armedDeletes.Remove(stale);
                }
                armedDeletes[work.Token] = work;
                // The token returned here is what the admin must send back as the fourth entry of
                // a confirming delete request.
                return Done("armed", work.Token);
            }
            return Finish(work, "failed", AuditOutcome.Failed, "unhandled");
        }

        /// <summary>
        /// Audits and logs take and delete outcomes as InventoryTake or InventoryDelete. Views are
        /// never audited here. The outcome becomes the single reply line.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Finish(
            Work work,
            string outcome,
            AuditOutcome audit,
            string detail)
        {
            if (work.Kind != "view")
            {
                ThingServer.Audit(
                    work.Admin,
                    work.Kind == "destroy" ? ThingAction.InventoryDelete : ThingAction.InventoryTake,
                    work.Target,
                    audit,
                    detail);
                log?.Info("Thing inventory " + work.Kind + " by " + work.Admin.Id + " on " + work.Target.Id + " " + detail + " -> " + outcome + ".");
            }
            return Done(outcome);
        }

        /// <summary>
        /// Client-side handler for commands from the server. Each command has a fixed line count,
        /// and its character entry must be the ZDO id of the local player that this client owns.
        /// Anything unrecognised or malformed answers "missing".
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> ApplyOwner(
            PeerCommandContext context,
            IReadOnlyList<string> request)
        {
            // Retired tokens are only remembered for the current session generation.
            long current = CruciblePlugin.Session.Generation;
            if (retiredGeneration != current)
            {
                retiredSource.Clear();
                retiredGeneration = current;
            }
            // Requests from another generation, or from a remote sender whose server connection is
            // not verified, are not acted on.
            if (!Plugin.Ready || context.Session.Generation != generation ||
                !context.IsLocal && !context.ServerConnectionVerified || request.Count < 2)
            {
                return Done("missing");
            }
            // A snapshot requires a living local player, because LocalPlayer is called with
            // allowDead false.
            if (request[0] == "snapshot" && request.Count == 2 && LocalPlayer(request[1], out Player viewed, false))
            {
                return OperationExecution<IReadOnlyList<string>>.Success(Snapshot(viewed.GetInventory()));
            }
            // Forget requests are [command, token, digest, character ZDO id, player id]. A
            // mismatched player id or token answers "pending" so the server retries.
            if ((request[0] == "forget" || request[0] == "forget-delete") && request.Count == 5 &&
                LocalPlayer(request[3], out Player forgotten, true))
            {
                if (forgotten.GetPlayerID().ToString(CultureInfo.InvariantCulture) != request[4] ||
                    !ValidToken(request[1]))
                {
                    return Done("pending");
                }
                string prefix = request[0] == "forget-delete" ? "delete:" : "";
                // For example, a forget-delete builds "delete:" followed by the receipt text,
                // which is the same marker Destroy wrote.
                string marker = prefix + ReceiptText(request[1], request[2], request[4]);
                // A receipt is removed only if it belongs to this token, whether it was committed
                // or rejected. If the save fails, the receipt is put back so the forget can be
                // retried.
                if (forgotten.m_customData.TryGetValue(Receipt, out string receipt) &&
                    (receipt == marker || receipt == "unchanged:" + marker))
                {
                    forgotten.m_customData.Remove(Receipt);
                    if (!SaveCharacter(forgotten))
                    {
                        forgotten.m_customData[Receipt] = receipt;
                        return Done("pending");
                    }
                }
                // Retiring the token makes any later reserve, commit or destroy with it fail, so a
                // replayed request cannot remove a second item.
                retiredSource.Add(request[1]);
                // The token's reservation is also dropped, since the item is either gone or was
                // never taken.
                reserved.Remove(request[1]);
                return Done("forgotten", request[1]);
            }
            string result;
            ItemSlot expected = default(ItemSlot);
            // Deliver carries seven lines: command, token, payload, receiver ZDO id, digest,
            // receiver player id and slot. The reply echoes token, digest and player id for the
            // server's Matches check.
            if (request[0] == "deliver" && request.Count == 7 &&
                LocalPlayer(request[3], out Player receiver, true) &&
                ItemSlot.TryParse(request[6], out expected) && ValidToken(request[1]))
            {
                result = ThingInventoryDelivery.Receive(receiver, request[1], request[2], request[4], request[5], expected);
                return Done(result, request[1], request[4], request[5]);
            }
            // Forget-delivery uses the same five-line layout as forget, and the result line comes
            // from the delivery helper.
            if (request[0] == "forget-delivery" && request.Count == 5 && LocalPlayer(request[3], out Player receiverForget, true))
            {
                result = ThingInventoryDelivery.Forget(receiverForget, request[1], request[2], request[4]);
                return Done(result, request[1]);
            }
            // A reserve is refused for a dead player. A successful reply carries the payload and
            // the local player id as text.
            if (request[0] == "reserve" && request.Count == 4 &&
                LocalPlayer(request[3], out Player sourceReserve, false))
            {
                ItemSlot wanted = default(ItemSlot);
                if (!ItemSlot.TryParse(request[2], out wanted) || !ValidToken(request[1]))
                {
                    return Done("missing");
                }
                string payload = Reserve(sourceReserve, request[1], wanted);
                return payload.Length == 0
                    ? Done("missing")
                    : Done("reserved", request[1], payload, sourceReserve.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            }
            ItemSlot deleteSlot = default(ItemSlot);
            // A destroy has six lines, with the same layout as commit. The slot must carry
            // identity, because Destroy compares its digest.
            if (request[0] == "destroy" && request.Count == 6 &&
                LocalPlayer(request[3], out Player deleteTarget, true) &&
                ItemSlot.TryParse(request[2], out deleteSlot) &&
                deleteSlot.HasIdentity && ValidToken(request[1]))
            {
                return Destroy(deleteTarget, request[1], deleteSlot, request[4], request[5]);
            }
            ItemSlot slot = default(ItemSlot);
            // The last accepted form is commit, laid out as [commit, token, slot, character ZDO
            // id, digest, player id].
            if (request[0] != "commit" || request.Count != 6 ||
                !LocalPlayer(request[3], out Player player, true) ||
                !ItemSlot.TryParse(request[2], out slot) ||
                !ValidToken(request[1]))
            {
                return Done("missing");
            }
            return CommitOwner(player, request[1], slot, request[4], request[5]);
        }

        /// <summary>
        /// Builds the view reply. An "items" header is followed by one slot text per item, with
        /// identity, so each line includes durability and digest.
        /// </summary>
        private static IReadOnlyList<string> Snapshot(Inventory inventory)
        {
            List<string> lines = new List<string> { "items" };
            // A missing inventory reports "empty".
            if (inventory == null) return new[] { "empty" };
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_dropPrefab == null) continue;
                // This caps a snapshot at 48 items plus the header line, within the 64-line reply
                // limit.
                if (lines.Count > 48) break;
                ItemSlot visible = SlotOf(item, true);
                // Only slot texts that parse back are sent, so the admin can return any listed
                // line unchanged as a slot.
                if (ItemSlot.TryParse(visible.Text, out _)) lines.Add(visible.Text);
            }
            // If every item was skipped, the header alone is replaced by "empty".
            return lines.Count == 1 ? new[] { "empty" } : lines;
        }

        /// <summary>
        /// Returns the item's base64 bytes when the slot is found and the token may reserve it.
        /// Otherwise it returns "", which ApplyOwner reports as "missing".
        /// </summary>
        private static string Reserve(Player player, string token, ItemSlot slot)
        {
            // While any receipt is pending on the character, new reservations are refused. They
            // are also refused for retired tokens, and once 4096 tokens have been retired in this
            // session.
            if (!ValidToken(token) || retiredSource.Contains(token) ||
                retiredSource.Count >= 4096 || player.m_customData.ContainsKey(Receipt)) return "";
            // Find matches on identity when the slot has it, so the digest of the item's current
            // bytes must equal the one in the slot.
            ItemDrop.ItemData item = Find(player.GetInventory(), slot);
            if (item == null) return "";
            string payload = WriteItem(item);
            if (reserved.TryGetValue(token, out Reservation existing))
            {
                // Repeating a reservation for the same token succeeds only if it still points at
                // the same item instance with identical bytes.
                return ReferenceEquals(existing.Item, item) && existing.Payload == payload ? payload : "";
            }
            // Past 32 open reservations, every reservation is dropped. Commits for dropped tokens
            // then rely only on the digest check in Matches.
            if (reserved.Count >= 32)
            {
                reserved.Clear();
            }
            reserved[token] = new Reservation { Item = item, Payload = payload };
            return payload;
        }

        /// <summary>
        /// Removes the reserved item at most once per token. The receipt makes a repeated commit
        /// answer the same result instead of acting again.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> CommitOwner(
            Player player,
            string token,
            ItemSlot slot,
            string digest,
            string character)
        {
            // The player id must match the one the reservation reported. A retired token never
            // commits.
            if (retiredSource.Contains(token) || player.GetPlayerID().ToString(CultureInfo.InvariantCulture) != character)
            {
                return Done("missing");
            }
            string marker = ReceiptText(token, digest, character);
            // A receipt already on the character means this token was decided before. The stored
            // answer is repeated after saving again, and no inventory change is made. Any other
            // token's receipt answers "pending" until it is forgotten.
            if (player.m_customData.TryGetValue(Receipt, out string existing))
            {
                if ((existing == marker || existing == "unchanged:" + marker) && SaveCharacter(player))
                {
                    return Done(existing == marker ? "committed" : "unchanged", token, digest, character);
                }
                return Done("pending");
            }
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = Find(inventory, slot);
            // The item must have the approved digest and, if a reservation is held, be the
            // reserved instance. Otherwise the refusal is recorded through RejectSource.
            if (!Matches(item, token, digest))
            {
                return RejectSource(player, token, digest, character);
            }
            // A reserved item that is still equipped is unequipped before removal.
            if (item.m_equipped)
            {
                player.UnequipItem(item);
            }
            // The receipt is written before the item is removed. If the character save is
            // interrupted, a repeated commit finds the receipt and answers from it above
            // instead of removing a second item.
            player.m_customData[Receipt] = marker;
            try
            {
                inventory.RemoveItem(item);
            }
            catch
            {
                // If removal threw but the item is still present, nothing changed and a rejection
                // is recorded. If the item is gone, the outcome stays "pending" with the receipt
                // kept.
                if (inventory.ContainsItem(item))
                {
                    player.m_customData.Remove(Receipt);
                    return RejectSource(player, token, digest, character);
                }
                return Done("pending");
            }
            // A removal that returned without taking the item out is treated as a refusal, and the
            // receipt is cleared first.
            if (inventory.ContainsItem(item))
            {
                player.m_customData.Remove(Receipt);
                return RejectSource(player, token, digest, character);
            }
            reserved.Remove(token);
            // If saving fails, the answer is "pending". The receipt stays, so a retried commit
            // answers "committed" once a save succeeds.
            return SaveCharacter(player) ? Done("committed", token, digest, character) : Done("pending");
        }

        private static OperationExecution<IReadOnlyList<string>> RejectSource(
            Player player,
            string token,
            string digest,
            string character)
        {
            // A rejection is recorded too, with an "unchanged:" prefix. Retries of the same commit
            // then keep answering "unchanged" even if a matching item shows up later.
            player.m_customData[Receipt] = "unchanged:" + ReceiptText(token, digest, character);
            // As in CommitOwner, a failed save answers "pending" and the server keeps resending.
            return SaveCharacter(player) ? Done("unchanged", token, digest, character) : Done("pending");
        }

        /// <summary>
        /// Succeeds only when the profile exists, this is the local player, no archetype session is
        /// flagged, and profile.Save returns true. Any exception counts as failure.
        /// </summary>
        private static bool SaveCharacter(Player player)
        {
            try
            {
                PlayerProfile profile = Game.instance?.GetPlayerProfile();
                // Saving only happens on the owning client for its own player, and never in an
                // archetype session.
                if (profile == null || Player.m_localPlayer != player ||
                    SaveSystem.HasSessionFlag(SaveSystemSessionFlags.PlayerArchetypeSessionFlag))
                {
                    return false;
                }
                profile.SavePlayerData(player);
                return profile.Save();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Receipts have the form "world:character:token:digest". For example, world 42 and player
        /// id 1234 give "42:1234:&lt;token&gt;:&lt;digest&gt;". Deletes add a "delete:" prefix, and
        /// rejections add "unchanged:".
        /// </summary>
        private static string ReceiptText(string token, string digest, string character)
        {
            return ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ":" + character + ":" + token + ":" + digest;
        }

        /// <summary>
        /// Deletes the item under a "delete:" receipt through DurableInventoryDelete, with
        /// DeleteOwner giving it access to this player. The slot's own digest must equal the digest
        /// the server sent.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Destroy(
            Player player,
            string token,
            ItemSlot slot,
            string digest,
            string character)
        {
            if (retiredSource.Contains(token) ||
                player.GetPlayerID().ToString(CultureInfo.InvariantCulture) != character ||
                slot.ImageDigest != digest)
            {
                return Done("pending");
            }
            InventoryDeleteResult result = DurableInventoryDelete.Apply(
                new DeleteOwner(player, token, slot, digest), "delete:" + ReceiptText(token, digest, character));
            // While the durable delete reports Pending, the reservation is kept and the server
            // retries. Any other result drops it and replies "destroyed" or "unchanged".
            if (result == InventoryDeleteResult.Pending) return Done("pending");
            reserved.Remove(token);
            return Done(result == InventoryDeleteResult.Deleted ? "destroyed" : "unchanged",
                token, digest, character);
        }

        /// <summary>
        /// Builds the slot description for an item. With identity false, durability becomes -1 and
        /// the digest "", so matching ignores both.
        /// </summary>
        private static ItemSlot SlotOf(ItemDrop.ItemData item, bool identity = true)
        {
            return new ItemSlot(
                item.m_dropPrefab ? item.m_dropPrefab.name : "",
                item.m_stack,
                item.m_quality,
                item.m_gridPos.x,
                item.m_gridPos.y,
                item.m_crafterID,
                item.m_variant,
                identity ? item.m_durability : -1,
                identity ? Digest(WriteItem(item)) : "");
        }

        /// <summary>
        /// Returns the first item whose slot matches, or null for a null inventory. Items without a
        /// drop prefab are skipped because WriteItem needs its name.
        /// </summary>
        private static ItemDrop.ItemData Find(Inventory inventory, ItemSlot slot)
        {
            return inventory == null ? null : inventory.GetAllItems()
                .FirstOrDefault(item => item != null && item.m_dropPrefab != null &&
                    slot.Matches(SlotOf(item, slot.HasIdentity)));
        }

        /// <summary>
        /// The serialized form is the prefab name followed by the item's own save data, which
        /// ValidatePayload reads back in the same order.
        /// </summary>
        private static string WriteItem(ItemDrop.ItemData item)
        {
            ZPackage package = new ZPackage();
            package.Write(item.m_dropPrefab.name);
            item.Save(package);
            byte[] bytes = package.GetArray();
            // Empty or oversized items (over 8192 bytes) encode as "", which makes a reservation
            // fail.
            return bytes.Length == 0 || bytes.Length > MaxBytes ? "" : Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Rebuilds an item from a base64 payload and accepts it only when it matches the slot and
        /// stays within the prefab's limits. Any exception, including bad base64, returns false
        /// with item left null.
        /// </summary>
        internal static bool ValidatePayload(string encoded, ItemSlot slot, out ItemDrop.ItemData item)
        {
            item = null;
            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                if (bytes.Length == 0 || bytes.Length > MaxBytes)
                {
                    return false;
                }
                ZPackage package = new ZPackage(bytes);
                // The first string is the prefab name written by WriteItem. It must equal the
                // slot's prefab before any lookup is made.
                string prefab = package.ReadString();
                if (prefab != slot.Prefab)
                {
                    return false;
                }
                GameObject prefabObject = ObjectDB.instance?.GetItemPrefab(prefab);
                ItemDrop definition = prefabObject ? prefabObject.GetComponent<ItemDrop>() : null;
                if (definition?.m_itemData?.m_shared == null) return false;
                // The load starts from a clone of the prefab's item data, so shared definitions
                // come from the local object database, not from the payload.
                ItemDrop.ItemData loaded = definition.m_itemData.Clone();
                // Load must return the prefab's stable hash and consume every byte, so trailing or
                // foreign data fails validation.
                if (ItemDrop.ItemData.Load(package, loaded) !=
                    StringExtensionMethods.GetStableHashCode(prefab) ||
                    package.GetPos() != bytes.Length) return false;
                // Setting the drop prefab lets SlotOf read the prefab name when the loaded item is
                // compared with the slot.
                loaded.m_dropPrefab = prefabObject;
                // The slot is compared without durability or digest, and the payload's own digest
                // is checked separately.
                if (!slot.MatchesPayload(SlotOf(loaded, false), Digest(encoded)) ||
                    loaded.m_stack > loaded.m_shared.m_maxStackSize ||
                    loaded.m_quality > Math.Max(1, loaded.m_shared.m_maxQuality) ||
                    float.IsNaN(loaded.m_durability) || float.IsInfinity(loaded.m_durability) ||
                    loaded.m_durability < 0)
                {
                    return false;
                }
                if (loaded.m_customData == null)
                {
                    loaded.m_customData = new Dictionary<string, string>();
                }
                // The transfer marker is stripped and the equipped flag cleared, so the delivered
                // copy starts unequipped.
                loaded.m_customData.Remove("miteRen.Thing.Transfer");
                loaded.m_equipped = false;
                item = loaded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the decoded bytes, not the base64 text, with SHA-256.
        /// </summary>
        internal static string Digest(string payload)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Convert.FromBase64String(payload));
                // The result is 64 lowercase hex characters.
                return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }

        private static bool ValidToken(string token)
        {
            // Tokens are 32 lowercase hex characters, the Guid "N" format used when they are
            // created.
            return token != null && token.Length == 32 && token.All(c =>
                c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// For example, prefab "Sword", stack 3, quality 2 and outcome "server pickup" give "Sword
        /// x3 q2 server pickup".
        /// </summary>
        private static string Detail(ItemSlot slot, string outcome)
        {
            return slot.Prefab + " x" + slot.Stack.ToString(CultureInfo.InvariantCulture) +
                " q" + slot.Quality.ToString(CultureInfo.InvariantCulture) + " " + outcome;
        }

        /// <summary>
        /// The character is the player's ZDO id as text, and this client must own that ZDO.
        /// </summary>
        private static bool LocalPlayer(string character, out Player player, bool allowDead = false)
        {
            // Deliver, commit, destroy and both forget commands pass allowDead true. Reserve and
            // snapshot do not.
            player = Player.m_localPlayer;
            if (!player || !allowDead && player.IsDead())
            {
                return false;
            }
            ZNetView view = player.GetComponent<ZNetView>();
            // A ZDO is only accepted when this client is its owner.
            ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            return zdo != null && zdo.m_uid.ToString() == character;
        }

        /// <summary>
        /// Returns the peer character's ZDO id text, or "" when the ZDO is unknown or its id is
        /// none.
        /// </summary>
        private static string CharacterOf(ZNetPeer peer)
        {
            ZDO character = ZDOMan.instance?.GetZDO(peer.m_characterID);
            return character == null || character.m_uid.IsNone() ? "" : character.m_uid.ToString();
        }

        /// <summary>
        /// Resolves where an admin's items go. "host" and "server" map to the local player and this
        /// process's uid. Any other id must be an online peer with a character.
        /// </summary>
        private static bool Receiver(string adminId, out long uid, out string character)
        {
            uid = 0;
            character = "";
            if (adminId == "host" || adminId == "server")
            {
                Player local = Player.m_localPlayer;
                ZNetView view = local ? local.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A dead local player cannot receive, so the take or claim fails or waits.
                if (zdo == null || zdo.m_uid.IsNone() || local.IsDead()) return false;
                uid = ZNet.GetUID();
                character = zdo.m_uid.ToString();
                return uid != 0;
            }
            // Remote admins must be online with a resolvable character.
            ZNetPeer peer = ThingServer.Online().FirstOrDefault(p => p.Actor.Id == adminId).Peer;
            if (peer == null) return false;
            character = CharacterOf(peer);
            uid = peer.m_uid;
            return character.Length > 0 && uid != 0;
        }

        /// <summary>
        /// Spawns a real pickup one unit above the receiver, seals it with the token, takes server
        /// ownership and writes the item data into its ZDO. Any failure destroys what was created
        /// and rethrows to the caller.
        /// </summary>
        private static ItemDrop Stage(ItemDrop.ItemData item, long receiver, string token)
        {
            ZDO receiverObject = ReceiverZdo(receiver);
            if (receiverObject == null) throw new InvalidOperationException("Receiver unavailable");
            ItemDrop drop = null;
            GameObject instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(item.m_dropPrefab, receiverObject.GetPosition() + Vector3.up, Quaternion.identity);
                drop = instance.GetComponent<ItemDrop>();
                if (drop == null) throw new InvalidOperationException("Pickup not created");
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) throw new InvalidOperationException("Pickup has no network identity");
                view.GetZDO().Set(Seal, token);
                // The Distinct flag is written next to the seal on every staged pickup.
                view.GetZDO().Set(Distinct, true);
                // The pickup must be owned by the server, or its seal and item data could be
                // changed by a client.
                view.GetZDO().SetOwner(ZNet.GetUID());
                if (!view.IsOwner()) throw new InvalidOperationException("Pickup is not server owned");
                drop.m_itemData = item.Clone();
                // Quality above 1 is applied through SetQuality after the clone.
                if (item.m_quality > 1)
                {
                    drop.SetQuality(item.m_quality);
                }
                // The drop callback may alter item data, so the result is compared against the
                // reserved bytes and refused if it differs.
                drop.m_onDrop?.Invoke(drop);
                if (WriteItem(drop.m_itemData) != WriteItem(item))
                {
                    throw new InvalidOperationException("Drop callback changed the reserved item");
                }
                // Saving the item to the ZDO stores the data, so recovery can find and destroy or
                // release the pickup even when no instance is loaded.
                ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
                ThingInventoryPickup.Protect(drop);
                return drop;
            }
            catch
            {
                if (drop != null)
                {
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (view != null && view.IsValid()) DestroyPickup(view.GetZDO());
                    else UnityEngine.Object.Destroy(drop.gameObject);
                }
                else if (instance != null) UnityEngine.Object.Destroy(instance);
                throw;
            }
        }

        /// <summary>
        /// A uid other than this process's own resolves to that peer's character ZDO. This
        /// process's uid resolves to the local player's ZDO.
        /// </summary>
        private static ZDO ReceiverZdo(long uid)
        {
            if (uid != ZNet.GetUID())
            {
                ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == uid);
                return peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            }
            return Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
        }

        private static ZDO Pickup(EscrowRecord record)
        {
            // The first lookup is by the journaled id. Failing that, a scan for either seal form
            // finds the pickup.
            string[] text = (record.Pickup ?? "").Split(':');
            if (text.Length == 2 && long.TryParse(text[0], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long user) &&
                uint.TryParse(text[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint serial))
            {
                ZDO found = ZDOMan.instance?.GetZDO(new ZDOID(user, serial));
                if (found != null) return found;
            }
            // The fallback scans every known ZDO, so its cost grows with the world's object count.
            return ZDOMan.instance?.m_objectsByID.Values.FirstOrDefault(z =>
                z.GetString(Seal, "") == record.Token || z.GetString(Seal, "") == "available:" + record.Token);
        }

        /// <summary>
        /// A loaded instance is destroyed through the scene. Otherwise only the ZDO is removed.
        /// </summary>
        private static void DestroyPickup(ZDO zdo)
        {
            if (zdo == null) return;
            GameObject instance = ZNetScene.instance?.FindInstance(zdo.m_uid);
            if (instance != null) ZNetScene.instance.Destroy(instance);
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Records are rebuilt rather than changed in place. A null pickup or receiver character
        /// keeps the previous value.
        /// </summary>
        private static EscrowRecord Change(
            EscrowRecord record,
            EscrowState state,
            string pickup = null,
            string receiverCharacter = null)
        {
            return new EscrowRecord(record.World, record.Token, record.AdminId, record.TargetId,
                record.Slot, record.Payload, pickup ?? record.Pickup, state, record.SourceCharacter,
                receiverCharacter ?? record.ReceiverCharacter);
        }

        /// <summary>
        /// The journal is saved before work.Record is replaced. If the save throws, the in-memory
        /// state still shows the last durable state.
        /// </summary>
        private static void Persist(
            Work work,
            EscrowState state,
            string pickup = null,
            string receiverCharacter = null)
        {
            EscrowRecord changed = Change(work.Record, state, pickup, receiverCharacter);
            journal.Save(changed);
            work.Record = changed;
        }

        /// <summary>
        /// The pickup is destroyed before Cancelled is journaled. The caller must store the
        /// returned record itself.
        /// </summary>
        private static EscrowRecord Cancel(EscrowRecord record)
        {
            DestroyPickup(Pickup(record));
            EscrowRecord changed = Change(record, EscrowState.Cancelled);
            journal.Save(changed);
            return changed;
        }

        /// <summary>
        /// The commit lines are token, slot, target ZDO id, payload digest and source player id,
        /// matching the six-line commit form in ApplyOwner.
        /// </summary>
        private static Task<OperationResult<IReadOnlyList<string>>> Commit(Work work)
        {
            return Send(work.TargetUid, work.Token + ":commit:" + Guid.NewGuid().ToString("N"),
                "commit", work.Token, work.Slot.Text, work.TargetCharacter, Digest(work.Payload), work.SourceCharacter);
        }

        private static bool Accepted(Work work, IReadOnlyList<string> reply)
        {
            return Matches(work, reply, "committed", work.SourceCharacter);
        }

        private static bool Unchanged(Work work, IReadOnlyList<string> reply)
        {
            return Matches(work, reply, "unchanged", work.SourceCharacter);
        }

        /// <summary>
        /// A reply counts only when it has exactly four lines: the expected outcome, this token,
        /// this payload's digest and the expected player id. Replies from earlier tokens or other
        /// characters are ignored.
        /// </summary>
        private static bool Matches(Work work, IReadOnlyList<string> reply, string outcome, string character)
        {
            return reply != null && reply.Count == 4 && reply[0] == outcome && reply[1] == work.Token &&
                reply[2] == Digest(work.Payload) && reply[3] == character;
        }

        /// <summary>
        /// Restages the pickup when none can be found by id or seal, for example after it was
        /// destroyed. The record keeps its state and gains the new pickup id.
        /// </summary>
        private static void EnsurePickup(Work work)
        {
            ZDO existing = Pickup(work.Record);
            if (existing != null) return;
            if (!Receiver(work.Admin.Id, out long uid, out string character) ||
                !ValidatePayload(work.Payload, work.Slot, out ItemDrop.ItemData image))
            {
                throw new InvalidOperationException("Receiver or escrow image unavailable; recovery retained");
            }
            ItemDrop staged = Stage(image, uid, work.Token);
            Persist(work, work.Record.State, staged.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
        }

        /// <summary>
        /// Release restages a missing pickup, moves the record to Released and opens the pickup for
        /// claiming. It is safe to repeat, so Tick can call it again for Committed records.
        /// </summary>
        private static void Release(Work work)
        {
            EnsurePickup(work);
            if (work.Record.State != EscrowState.Released)
            {
                Persist(work, EscrowState.Released);
            }
            // EnsurePickup just made sure a pickup exists, so the lookup here finds one.
            Pickup(work.Record).Set(Seal, "available:" + work.Token);
            ItemMove move = ledger.Find(work.Token);
            // Only a move still in the Armed phase is marked removed before it is marked delivered
            // to the feet position.
            if (move != null && move.Phase == TransferPhase.Armed)
            {
                ledger.Removed(work.Token);
            }
            ledger.DeliveredTo(work.Token, TransferWhere.Feet);
            // Step 2 records that the take has been released. The work then waits in recovering
            // for a claim.
            work.Step = 2;
            work.Task = null;
            work.ResumeAt = 0;
        }

        /// <summary>
        /// Lets the admin who made the take move a released pickup into their own inventory. The
        /// claimer must be close to the pickup, and every later claim must come from the same
        /// player id.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Claim(
            AuthorityContext context,
            string caller,
            string token)
        {
            Work work;
            if (!ValidToken(token) || !recovering.TryGetValue(token, out work) || work.Record.AdminId != caller)
            {
                return Done("denied");
            }
            // A claim that is already complete answers "stored" again without sending anything.
            if (work.Record.State == EscrowState.Claimed)
            {
                return Done("stored");
            }
            if (work.Record.State != EscrowState.Released && work.Record.State != EscrowState.ClaimRequested)
            {
                return Done("busy");
            }
            if (!Receiver(caller, out long uid, out string character))
            {
                // Without a resolvable receiving character, the claim answers "offline" and the
                // record stays Released.
                return Done("offline");
            }
            ZDO receiver = ReceiverZdo(uid);
            ZDO pickup = Pickup(work.Record);
            // The claimer must stand within 5 units of the pickup.
            if (pickup == null || receiver == null || Vector3.Distance(receiver.GetPosition(), pickup.GetPosition()) > 5)
            {
                return Done("denied");
            }
            string current = receiver.GetLong(ZDOVars.s_playerID, 0).ToString(CultureInfo.InvariantCulture);
            // A player id of 0 means no live character, so the claim is denied.
            if (current == "0" || work.Record.ReceiverCharacter.Length > 0 && current != work.Record.ReceiverCharacter)
            {
                return Done("denied");
            }
            context.MarkDecisionMade();
            // The first claim pins the receiving player id. Later claims from a different
            // character are denied above.
            if (work.Record.State == EscrowState.Released)
            {
                Persist(work, EscrowState.ClaimRequested, null, current);
            }
            // A second claim while a delivery is still in flight answers "busy" instead of sending
            // another deliver.
            if (work.Kind == "claim" && work.Task != null && !work.Task.IsCompleted)
            {
                return Done("busy");
            }
            work.Kind = "claim";
            work.AdminUid = uid;
            work.AdminCharacter = character;
            // ResumeAt keeps Tick from resending the delivery for 15 seconds while this claim
            // polls.
            work.ResumeAt = Time.unscaledTime + 15;
            work.Task = Deliver(work);
            return PollClaim(work);
        }

        /// <summary>
        /// The deliver lines are token, payload, receiver ZDO id, digest, pinned receiver player id
        /// and slot, matching the seven-line deliver form in ApplyOwner.
        /// </summary>
        private static Task<OperationResult<IReadOnlyList<string>>> Deliver(Work work)
        {
            return Send(work.AdminUid, work.Token + ":deliver:" + Guid.NewGuid().ToString("N"),
                "deliver", work.Token, work.Payload, work.AdminCharacter, Digest(work.Payload),
                work.Record.ReceiverCharacter, work.Slot.Text);
        }

        /// <summary>
        /// Completes a claim when the receiver answers "stored" with the pinned player id. Any
        /// other answer leaves the record at ClaimRequested for Tick to retry.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> PollClaim(Work work)
        {
            if (work.Record.State == EscrowState.Claimed) return Done("stored");
            if (work.Task != null && !work.Task.IsCompleted)
            {
                return OperationExecution<IReadOnlyList<string>>.Pending(() => PollClaim(work));
            }
            if (Matches(work, ReplyOf(work.Task), "stored", work.Record.ReceiverCharacter))
            {
                // Claimed is journaled before the pickup is destroyed. After a crash, recovery at
                // the Claimed state destroys any pickup that remains.
                Persist(work, EscrowState.Claimed);
                DestroyPickup(Pickup(work.Record));
                ThingServer.Audit(work.Admin, ThingAction.InventoryTake, work.Target, AuditOutcome.Done,
                    Detail(work.Slot, "saved distinct receiver stack"));
                work.Step = 3;
                work.Task = null;
                work.ResumeAt = 0;
                return Done("stored");
            }
            // The task is dropped so the next claim or Tick pass sends a fresh delivery.
            work.Task = null;
            work.ResumeAt = 0;
            return Done("busy");
        }

        /// <summary>
        /// Rebuilds a Work from a journal record. States ordered at or after DeleteRequested are
        /// treated as deletes and everything else as takes. Actor names are the journaled ids,
        /// because the record stores no display names.
        /// </summary>
        private static Work Recovery(EscrowRecord record)
        {
            return new Work
            {
                Kind = record.State >= EscrowState.DeleteRequested ? "destroy" : "take",
                Token = record.Token,
                Slot = record.Slot,
                Payload = record.Payload,
                SourceCharacter = record.SourceCharacter,
                Record = record,
                Admin = new Actor(record.AdminId, record.AdminId),
                Target = new Actor(record.TargetId, record.TargetId),
                Step = 1
            };
        }

        /// <summary>
        /// The destroy lines mirror commit: token, slot, target ZDO id, digest and source player
        /// id.
        /// </summary>
        private static Task<OperationResult<IReadOnlyList<string>>> Delete(Work work)
        {
            return Send(work.TargetUid, work.Token + ":destroy:" + Guid.NewGuid().ToString("N"),
                "destroy", work.Token, work.Slot.Text, work.TargetCharacter, Digest(work.Payload), work.SourceCharacter);
        }

        /// <summary>
        /// Reports a journaled delete's outcome. The final states answer at once. Otherwise it
        /// consumes a completed destroy reply, and anything unrecognised stays "busy" for recovery.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> PollDelete(Work work)
        {
            if (work.Record.State == EscrowState.Deleted) return Done("deleted");
            if (work.Record.State == EscrowState.DeleteCancelled) return Done("missing");
            // In-memory work from another generation is not read. The journal record stays for the
            // next generation's recovery.
            if (generation != CruciblePlugin.Session.Generation) return Done("busy");
            if (work.Task != null && !work.Task.IsCompleted)
            {
                return OperationExecution<IReadOnlyList<string>>.Pending(() => PollDelete(work));
            }
            // While the pending task is the re-reservation, its reply is not a destroy answer.
            if (work.Step == 2) return Done("busy");
            IReadOnlyList<string> reply = ReplyOf(work.Task);
            work.Task = null;
            work.ResumeAt = 0;
            if (Matches(work, reply, "destroyed", work.SourceCharacter))
            {
                // Deleted is journaled before the ledger is updated and the outcome audited.
                Persist(work, EscrowState.Deleted);
                ledger.DeletedFrom(work.Token);
                return Finish(work, "deleted", AuditOutcome.Done, Detail(work.Slot, "deleted and saved by character owner"));
            }
            if (Matches(work, reply, "unchanged", work.SourceCharacter))
            {
                Persist(work, EscrowState.DeleteCancelled);
                ledger.Fail(work.Token);
                return Finish(work, "missing", AuditOutcome.Failed, Detail(work.Slot, "source unchanged; deletion cancelled"));
            }
            return Done("busy");
        }

        /// <summary>
        /// Drives a journaled delete from Tick. Finished records ask the source to forget the
        /// token. A DeleteRequested record first polls any reply, then re-reserves and resends the
        /// destroy when the right character is online.
        /// </summary>
        private static void RecoverDelete(Work work)
        {
            // Deleted and DeleteCancelled records only need the source to forget the token, and
            // they leave recovery once it has.
            if (work.Record.State != EscrowState.DeleteRequested)
            {
                ForgetSource(work);
                if (work.SourceForgotten) recovering.Remove(work.Token);
                return;
            }
            if (work.Task != null)
            {
                // Step 2 marks a re-reservation in flight. Once it completes, the destroy is sent
                // and Step goes back to 0.
                if (work.Step == 2)
                {
                    work.Step = 0;
                    work.Task = Delete(work);
                    work.ResumeAt = Time.unscaledTime + 15;
                    return;
                }
                // PollDelete consumes a finished destroy reply. If it settles the record, nothing
                // more is sent on this pass.
                PollDelete(work);
                if (work.Record.State != EscrowState.DeleteRequested) return;
            }
            ZNetPeer peer = ThingServer.Online().FirstOrDefault(p => p.Actor.Id == work.Target.Id).Peer;
            // A destroy is only re-sent while the online target still carries the journaled player
            // id.
            if (peer == null || ZDOMan.instance?.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0).ToString(CultureInfo.InvariantCulture) != work.SourceCharacter)
            {
                return;
            }
            work.TargetUid = peer.m_uid;
            work.TargetCharacter = CharacterOf(peer);
            if (work.TargetCharacter.Length == 0) return;
            // The item is reserved again first, because the client may have lost its reservation,
            // for example after reconnecting.
            work.Step = 2;
            work.ResumeAt = Time.unscaledTime + 15;
            work.Task = Send(work.TargetUid, work.Token + ":reserve-delete:" + Guid.NewGuid().ToString("N"),
                "reserve", work.Token, work.Slot.Text, work.TargetCharacter);
        }

        /// <summary>
        /// Advances one journaled take by its state on each eligible Tick pass, sending at most one
        /// new request per call for that state.
        /// </summary>
        private static void Recover(Work work)
        {
            if (work.Kind == "destroy")
            {
                RecoverDelete(work);
                return;
            }
            // A Prepared record never reached the source commit, so it is always cancelled on
            // recovery.
            if (work.Record.State == EscrowState.Prepared) work.Record = Cancel(work.Record);
            if (work.Record.State == EscrowState.Cancelled)
            {
                // A cancelled take destroys any leftover pickup, has the source forget the token,
                // and leaves recovery once that succeeds.
                DestroyPickup(Pickup(work.Record));
                ForgetSource(work);
                if (work.SourceForgotten) recovering.Remove(work.Token);
                return;
            }
            // Committed means the source removed the item, so release can be repeated safely until
            // the record reaches Released.
            if (work.Record.State == EscrowState.Committed)
            {
                Release(work);
                return;
            }
            // A released pickup waits for the admin's claim. Meanwhile the source is asked to
            // forget, but the work stays in recovering for the claim.
            if (work.Record.State == EscrowState.Released)
            {
                EnsurePickup(work);
                // The "available:" seal marks the pickup as releasable. Pickup still finds it
                // under either form of the seal.
                Pickup(work.Record).Set(Seal, "available:" + work.Token);
                ForgetSource(work);
                return;
            }
            if (work.Record.State == EscrowState.ClaimRequested)
            {
                // A finished delivery is polled first, and a successful claim ends this pass.
                if (work.Task != null)
                {
                    PollClaim(work);
                    if (work.Record.State == EscrowState.Claimed) return;
                }
                if (!Receiver(work.Admin.Id, out long uid, out string claimCharacter))
                {
                    return;
                }
                ZDO receiver = ReceiverZdo(uid);
                // Deliveries are resent only while the admin's current character carries the
                // player id pinned by the first claim.
                if (receiver?.GetLong(ZDOVars.s_playerID, 0).ToString(CultureInfo.InvariantCulture) != work.Record.ReceiverCharacter)
                {
                    return;
                }
                work.Kind = "claim";
                work.AdminUid = uid;
                work.AdminCharacter = claimCharacter;
                work.Task = Deliver(work);
                return;
            }
            if (work.Record.State == EscrowState.Claimed)
            {
                DestroyPickup(Pickup(work.Record));
                ForgetSource(work);
                // A claimed record leaves recovery only after both the source and the receiver
                // have confirmed that they forgot the token.
                if (!work.ReceiverForgotten)
                {
                    if (work.CleanupTask != null && !work.CleanupTask.IsCompleted) return;
                    if (Forgotten(work.CleanupTask, work.Token))
                    {
                        work.ReceiverForgotten = true;
                        work.CleanupTask = null;
                    }
                    else if (Receiver(work.Admin.Id, out long receiverUid, out string receiverCharacter))
                    {
                        // The receiver is asked to forget the delivery with its current ZDO id and
                        // the pinned player id. This repeats on later passes until it confirms.
                        work.CleanupTask = Send(receiverUid, work.Token + ":forget-delivery:" + Guid.NewGuid().ToString("N"),
                            "forget-delivery", work.Token, Digest(work.Payload), receiverCharacter, work.Record.ReceiverCharacter);
                    }
                }
                if (work.SourceForgotten && work.ReceiverForgotten) recovering.Remove(work.Token);
                return;
            }
            // What remains is CommitRequested. A finished commit reply is applied exactly as in
            // Poll's step 1.
            if (work.Task != null)
            {
                IReadOnlyList<string> reply = ReplyOf(work.Task);
                work.Task = null;
                if (Accepted(work, reply))
                {
                    Persist(work, EscrowState.Committed);
                    Release(work);
                    return;
                }
                if (Unchanged(work, reply))
                {
                    work.Record = Cancel(work.Record);
                    work.Task = null;
                    work.ResumeAt = 0;
                    ledger.Fail(work.Token);
                    return;
                }
            }
            // With no clear answer, the commit is resent to the target whenever it is online with
            // a character, so the client's receipt decides the outcome.
            ZNetPeer peer = ThingServer.Online().FirstOrDefault(p => p.Actor.Id == work.Target.Id).Peer;
            if (peer == null) return;
            work.TargetUid = peer.m_uid;
            work.TargetCharacter = CharacterOf(peer);
            if (work.TargetCharacter.Length > 0) work.Task = Commit(work);
        }

        /// <summary>
        /// A forget succeeds only with a two-line reply, ["forgotten", token], for the same token.
        /// </summary>
        private static bool Forgotten(Task<OperationResult<IReadOnlyList<string>>> task, string token)
        {
            IReadOnlyList<string> reply = ReplyOf(task);
            return reply != null && reply.Count == 2 && reply[0] == "forgotten" && reply[1] == token;
        }

        /// <summary>
        /// Asks the source client to forget the token and sets SourceForgotten once it confirms.
        /// Nothing is sent while an earlier forget is in flight or the target is offline.
        /// </summary>
        private static void ForgetSource(Work work)
        {
            if (work.SourceForgotten ||
                work.SourceTask != null && !work.SourceTask.IsCompleted) return;
            if (Forgotten(work.SourceTask, work.Token))
            {
                work.SourceForgotten = true;
                work.SourceTask = null;
                return;
            }
            ZNetPeer peer = ThingServer.Online()
                .FirstOrDefault(p => p.Actor.Id == work.Target.Id).Peer;
            if (peer != null)
            {
                // Deletes use forget-delete so the client looks for the "delete:" receipt. Takes
                // look for the plain receipt or its "unchanged:" form.
                string command = work.Kind == "destroy" ? "forget-delete" : "forget";
                work.SourceTask = Send(
                    peer.m_uid,
                    work.Token + ":forget:" + Guid.NewGuid().ToString("N"),
                    command,
                    work.Token,
                    Digest(work.Payload),
                    CharacterOf(peer),
                    work.SourceCharacter);
            }
        }

        /// <summary>
        /// Identifies the admin making the request. Local callers always get full rights. Remote
        /// callers are found by matching the context's sender id to a ready peer uid with a socket.
        /// </summary>
        private static bool Caller(
            AuthorityContext context,
            out string id,
            out string name,
            out bool full)
        {
            id = "";
            name = "";
            full = false;
            if (context.IsLocal)
            {
                // Local callers get full rights as "server" on a dedicated server and "host"
                // otherwise.
                id = ZNet.instance != null && ZNet.instance.IsDedicated() ? "server" : "host";
                name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : id;
                full = true;
                return true;
            }
            if (!long.TryParse(
                context.SenderId,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out long uid))
            {
                return false;
            }
            ZNetPeer peer = ZNet.instance?.GetPeers().FirstOrDefault(p =>
                p != null && p.IsReady() && p.m_uid == uid && p.m_socket != null);
            // Remote admins are identified by the socket host name. Full rights need both the
            // context's admin flag and the server's admin list.
            id = peer?.m_socket.GetHostName() ?? "";
            name = peer?.m_playerName ?? "";
            // For example, a peer whose host name is in the server's admin list, but whose context
            // lacks the admin flag, is identified but not full. Apply then checks the per-action
            // permission table.
            full = id.Length > 0 && context.IsAdmin && ZNet.instance.IsAdmin(id);
            return id.Length > 0;
        }

        private static Task<OperationResult<IReadOnlyList<string>>> Send(
            long peer,
            string key,
            string command,
            params string[] values)
        {
            // The first element is the command name and the values follow. Keys combine token,
            // step and a fresh Guid, so each retry is a distinct request.
            List<string> request = new List<string>(values.Length + 1) { command };
            request.AddRange(values);
            // The target is addressed by its peer uid as invariant text, and every request goes to
            // the OwnerId command that ApplyOwner handles.
            return CruciblePlugin.PeerCommandClient.SendAsync<IReadOnlyList<string>, IReadOnlyList<string>>(
                peer.ToString(CultureInfo.InvariantCulture),
                OwnerId,
                key,
                request.ToArray(),
                System.Threading.CancellationToken.None);
        }

        private static IReadOnlyList<string> ReplyOf(Task<OperationResult<IReadOnlyList<string>>> task)
        {
            // Faulted, cancelled or unsuccessful replies read as null, which every caller treats
            // as no answer yet.
            if (task == null || task.Status != TaskStatus.RanToCompletion) return null;
            // A completed task whose result state is not Succeeded also reads as no reply.
            OperationResult<IReadOnlyList<string>> result = task.Result;
            return result.State == OperationState.Succeeded ? result.Reply : null;
        }

        /// <summary>
        /// The item found for a token has the approved digest and, when a reservation exists, is
        /// the exact item instance that was reserved, not just an equal copy.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData item, string token, string digest)
        {
            return item != null && Digest(WriteItem(item)) == digest &&
                (!reserved.TryGetValue(token, out Reservation reservation) ||
                 ReferenceEquals(item, reservation.Item) && reservation.Payload == WriteItem(item));
        }

        /// <summary>
        /// Each argument becomes one reply line. For example, Done("armed", token) yields a
        /// two-line reply.
        /// </summary>
        private static OperationExecution<IReadOnlyList<string>> Done(params string[] lines)
        {
            return OperationExecution<IReadOnlyList<string>>.Success(lines);
        }

        /// <summary>
        /// Gives DurableInventoryDelete access to one player's item and receipt. It finds the item
        /// as a commit would, records its bytes at Prepare, and removes it from the inventory's
        /// item list.
        /// </summary>
        private sealed class DeleteOwner : IInventoryDeleteOwner
        {
            private readonly Player player;
            private readonly string token;
            private readonly ItemSlot slot;
            private readonly string digest;
            private ItemDrop.ItemData item;
            private string preparedPayload;
            internal DeleteOwner(Player player, string token, ItemSlot slot, string digest)
            { this.player = player; this.token = token; this.slot = slot; this.digest = digest; }

            /// <summary>
            /// Reads "" when the character has no receipt. Setting the property overwrites any
            /// receipt already stored.
            /// </summary>
            public string Receipt
            { get { return player.m_customData.TryGetValue(ThingInventory.Receipt, out string value) ? value : ""; }
                set { player.m_customData[ThingInventory.Receipt] = value; } }
            /// <summary>
            /// Before Prepare the item is located as CommitOwner does: the slot, the digest of its
            /// bytes and, when a reservation exists, the reserved instance. After Prepare it must
            /// still be that instance with the bytes Prepare recorded, since unequipping changes
            /// the digest.
            /// </summary>
            public bool MatchesReservation()
            {
                Inventory inventory = player.GetInventory();
                if (preparedPayload != null)
                {
                    // After Prepare, the remembered item must still be in the inventory with
                    // exactly the bytes Prepare recorded.
                    return item != null && inventory != null && inventory.ContainsItem(item) && WriteItem(item) == preparedPayload;
                }
                item = Find(inventory, slot);
                return Matches(item, token, digest);
            }
            /// <summary>
            /// Requires MatchesReservation to have located the item first, since it clones and
            /// unequips that remembered item.
            /// </summary>
            public void Prepare()
            {
                // Unequipping must not change the item except for its equipped flag. Otherwise the
                // reserved bytes would no longer match.
                ItemDrop.ItemData before = item.Clone();
                if (item.m_equipped) player.UnequipItem(item);
                // The clone gets the old equipped flag back, so a difference in that flag alone
                // passes the comparison and anything else throws.
                ItemDrop.ItemData current = item.Clone(); current.m_equipped = before.m_equipped;
                if (item.m_durability != before.m_durability || WriteItem(current) != WriteItem(before))
                    throw new InvalidOperationException("Reserved item changed during unequip.");
                // These bytes, taken after unequipping, are what MatchesReservation compares
                // against from now on.
                preparedPayload = WriteItem(item);
            }
            /// <summary>
            /// The item is removed from the list directly, followed by Changed on the inventory.
            /// </summary>
            public void Remove() { Inventory inventory = player.GetInventory();
                inventory.GetAllItems().Remove(item); inventory.Changed(); }
            public bool ContainsReservedItem() { return player.GetInventory().ContainsItem(item); }
            public bool Save() { return SaveCharacter(player); }
        }

        /// <summary>
        /// A client-side reservation: the exact item instance and its base64 bytes when it was
        /// reserved.
        /// </summary>
        private sealed class Reservation
        {
            internal ItemDrop.ItemData Item;
            internal string Payload;
        }

        /// <summary>
        /// Server-side state for one request or journaled token. Kind is view, take, arm-delete,
        /// destroy or claim. For takes, Step 0 is reserve, 1 is commit, 2 is released and 3 is
        /// claimed. For destroys, Step 2 marks a re-reservation in flight.
        /// </summary>
        private sealed class Work
        {
            internal string Kind = "";
            internal string Token = "";
            internal EscrowRecord Record;
            /// <summary>
            /// Tick skips the work until unscaled time passes this value. Zero means immediately.
            /// </summary>
            internal float ResumeAt;
            /// <summary>
            /// SourceTask and CleanupTask carry the forget requests to the source and to the
            /// receiver. The two flags record their confirmations.
            /// </summary>
            internal bool SourceForgotten;
            internal bool ReceiverForgotten;
            internal Task<OperationResult<IReadOnlyList<string>>> SourceTask;
            internal Task<OperationResult<IReadOnlyList<string>>> CleanupTask;
            internal int Step;
            internal long AdminUid;
            internal string AdminCharacter = "";
            internal long TargetUid;
            internal string TargetCharacter = "";
            internal ItemSlot Slot;
            internal string Payload = "";
            internal string SourceCharacter = "";
            internal Actor Admin;
            internal Actor Target;
            /// <summary>
            /// The current request to a client, polled by Poll, PollClaim, PollDelete and Tick.
            /// </summary>
            internal Task<OperationResult<IReadOnlyList<string>>> Task;
        }

        /// <summary>
        /// Encodes a list of lines as a version byte 1, a one-byte count and, for each line, a
        /// two-byte little-endian length followed by UTF-8 bytes.
        /// </summary>
        private sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>>
        {
            /// <summary>
            /// Requests are limited to 8 lines and replies to 64. Both stay under the one-byte
            /// count written in Pack.
            /// </summary>
            public byte[] EncodeRequest(IReadOnlyList<string> value) { return Pack(value, 8); }
            public IReadOnlyList<string> DecodeRequest(byte[] bytes) { return Unpack(bytes, 8); }
            public byte[] EncodeReply(IReadOnlyList<string> value) { return Pack(value, 64); }
            public IReadOnlyList<string> DecodeReply(byte[] bytes) { return Unpack(bytes, 64); }

            /// <summary>
            /// A null list or one with more than max lines throws ArgumentException before any
            /// bytes are written.
            /// </summary>
            private static byte[] Pack(IReadOnlyList<string> lines, int max)
            {
                if (lines == null || lines.Count > max)
                {
                    throw new ArgumentException("Thing inventory reply is too long.");
                }
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write((byte)1);
                    writer.Write((byte)lines.Count);
                    foreach (string text in lines)
                    {
                        // A null line is written as an empty string.
                        byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                        // Each line is capped at 16384 bytes, and the whole packet at 65536.
                        if (bytes.Length > 16384)
                        {
                            throw new ArgumentException("Thing inventory line is too long.");
                        }
                        writer.Write((ushort)bytes.Length);
                        writer.Write(bytes);
                    }
                    writer.Flush();
                    // The per-line cap alone does not bound the packet: 8 lines of 16384 bytes
                    // would be 131072 bytes, so the total is checked too.
                    if (stream.Length > 65536)
                    {
                        throw new ArgumentException("Thing inventory payload is too long.");
                    }
                    return stream.ToArray();
                }
            }

            /// <summary>
            /// Reverses Pack and throws FormatException on any malformed input instead of returning
            /// partial lines.
            /// </summary>
            private static IReadOnlyList<string> Unpack(byte[] bytes, int max)
            {
                // The first byte is a format version that must be 1.
                if (bytes == null || bytes.Length < 2 || bytes.Length > 65536 || bytes[0] != 1)
                {
                    throw new FormatException("Thing inventory format");
                }
                // The count comes from one byte, so it is at most 255 before the max check.
                int count = bytes[1];
                if (count > max)
                {
                    throw new FormatException("Thing inventory count");
                }
                List<string> lines = new List<string>(count);
                int index = 2;
                // Strict decoding rejects invalid UTF-8 instead of substituting characters.
                UTF8Encoding strict = new UTF8Encoding(false, true);
                for (int line = 0; line < count; line++)
                {
                    // Each line needs its two length bytes before the text can be read.
                    if (index + 2 > bytes.Length)
                    {
                        throw new FormatException("Thing inventory truncated");
                    }
                    // Lengths are read low byte first, matching the little-endian ushort that
                    // BinaryWriter writes in Pack. For example, the bytes 0x10 0x00 give a length
                    // of 16.
                    int length = bytes[index] | (bytes[index + 1] << 8);
                    index += 2;
                    if (length > 16384 || index + length > bytes.Length)
                    {
                        throw new FormatException("Thing inventory length");
                    }
                    try
                    {
                        lines.Add(strict.GetString(bytes, index, length));
                    }
                    catch (ArgumentException)
                    {
                        throw new FormatException("Thing inventory text");
                    }
                    index += length;
                }
                // Trailing bytes after the last line are rejected.
                if (index != bytes.Length)
                {
                    throw new FormatException("Thing inventory trailing bytes");
                }
                return lines;
            }
        }
    }
}
