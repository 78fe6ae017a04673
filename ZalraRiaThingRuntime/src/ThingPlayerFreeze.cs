/*
 * Freezes the local player on a server's request. Harmony patches clear movement and combat input,
 * zero horizontal velocity after each physics step, and skip item use, interaction and placement
 * while the lease reports frozen. The server sends a revision and flag through Push. Receive
 * checks the sender, records the update in the lease and acknowledges it, and Acknowledge hands
 * that acknowledgement to the server. Tick registers the RPCs on each new dispatcher and clears
 * the lease whenever the connection, server peer or session generation changes.
 */
using System;
using System.Linq;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Moderation;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

/// <summary>Player-only immobilization. It disables the control input the player reads and clears
/// horizontal velocity while keeping vertical motion.</summary>
public static class ThingPlayerFreeze {
  public const string RpcName = "ZalraRia_Thing_PlayerFreezeV2";
  public const string AckRpcName = "ZalraRia_Thing_PlayerFreezeAckV2";
  /// <summary>
  /// Holds the freeze state and revision; every patch consults it through Local.
  /// </summary>
  static readonly PlayerFreezeLease lease = new();
  static Harmony? harmony;
  static CyribexLog? log;
  static ZRoutedRpc? registered;
  /// <summary>
  /// True only when every SetControls overload was patched; while it is false, Receive ignores
  /// freeze requests.
  /// </summary>
  static bool controlsReady;
  static ZNet? connection;
  static long serverPeer, generation = -1;
  static bool generationKnown;

  public static void Initialize(CyribexLog logger) {
    log = logger;
    // Patching happens once; later calls only replace the logger.
    if (harmony is not null) return;
    var patcher = new Harmony("com.cyribex.thing.player-freeze");
    // Every SetControls overload must be patched before a freeze can be enforced.
    var required = AccessTools.GetDeclaredMethods(typeof(Player)).Where(method => method.Name == "SetControls").ToArray();
    if (required.Length == 0) log?.Warning("Thing player freeze: Player.SetControls was missing.");
    controlsReady = required.Length != 0;
    foreach (var method in required)
      controlsReady &= TryPatch(patcher, method, nameof(BeforeControls), null);
    // These patches are best effort: a failure leaves that input working but does not stop freezes
    // from being accepted.
    TryPatch(patcher, AccessTools.Method(typeof(Player), "FixedUpdate"), null, nameof(AfterMove));
    TryPatch(patcher, AccessTools.Method(typeof(Player), "UseHotbarItem"), nameof(BlockAction), null);
    TryPatch(patcher, AccessTools.Method(typeof(Player), "Interact"), nameof(BlockAction), null);
    TryPatch(patcher, AccessTools.Method(typeof(Player), "UpdatePlacement"), nameof(BlockAction), null);
    harmony = patcher;
  }
  static bool TryPatch(Harmony patcher, MethodInfo? method, string? prefix, string? postfix) {
    if (method is null) { log?.Warning("Thing player freeze: a player method was missing, so that input stays unchanged."); return false; }
    try {
      patcher.Patch(method, prefix is null ? null : new HarmonyMethod(typeof(ThingPlayerFreeze), prefix),
        postfix is null ? null : new HarmonyMethod(typeof(ThingPlayerFreeze), postfix));
      return true;
    }
    catch (Exception e) { log?.Warning("Thing player freeze: " + method.Name + " was not patched: " + e.GetType().Name); return false; }
  }
  public static void Tick() {
    ZRoutedRpc? rpc = ZRoutedRpc.instance;
    if (rpc is not null && !ReferenceEquals(rpc, registered)) {
      rpc.Register<long, int>(RpcName, Receive);
      rpc.Register<long, int>(AckRpcName, Acknowledge);
      // A new dispatcher means a new connection, so state from the old one is dropped.
      registered = rpc; lease.Clear();
    }
    ZNet? net = ZNet.instance;
    // Without a network instance all state resets, so a reconnection starts unfrozen.
    if (net == null) { lease.Clear(); connection = null; serverPeer = 0; generationKnown = false; generation = -1; return; }
    long peer = rpc?.GetServerPeerID() ?? 0;
    if (!ReferenceEquals(connection, net) || serverPeer != peer) { connection = net; serverPeer = peer; lease.Clear(); }
    // A new session generation drops any freeze received under a prior authority.
    long next = ZalraRia.Cyribex.Crucible.Plugin.IsReady ? ZalraRia.Cyribex.Crucible.Plugin.Session.Generation : -1;
    // The first generation seen is only recorded; a later change is what clears the lease.
    if (!generationKnown) { generationKnown = true; generation = next; }
    else if (next != generation) { generation = next; lease.Clear(); }
  }
  public static void Push(PlayerFreezeUpdate update) {
    ZRoutedRpc? rpc = ZRoutedRpc.instance;
    // Peer 0 is the target that ThingNotices.Broadcast uses to reach every peer, so Push refuses
    // it.
    if (rpc is null || update.Peer == 0) return;
    rpc.InvokeRoutedRPC(update.Peer, RpcName, update.Revision, update.Frozen ? 1 : 0);
  }
  static void Receive(long sender, long revision, int flag) {
    ZRoutedRpc? rpc = ZRoutedRpc.instance; ZNet? net = ZNet.instance;
    if (rpc is null || net == null || (flag != 0 && flag != 1)) return;
    if (!net.IsServer() && sender != rpc.GetServerPeerID()) return;
    if (net.IsServer() && sender != rpc.m_id) return;
    bool frozen = flag == 1;
    if (frozen && !controlsReady) return; // never acknowledge a freeze the controls patch cannot enforce
    // Read before the update, so the on-screen message appears only when the state actually
    // changes.
    bool wasFrozen = lease.IsFrozen(Time.realtimeSinceStartup);
    // Only an update the lease accepts is acknowledged, and the acknowledgement echoes the
    // revision and flag so the server can match it.
    if (!lease.Receive(revision, frozen, Time.realtimeSinceStartup)) return;
    rpc.InvokeRoutedRPC(sender, AckRpcName, revision, flag);
    if (frozen != wasFrozen && log is not null)
      ThingText.Centre(ThingText.Text(frozen ? "player_frozen" : "player_unfrozen"), log);
  }
  static void Acknowledge(long sender, long revision, int flag) {
    if (flag != 0 && flag != 1) return;
    ThingServer.AcknowledgeFreeze(sender, revision, flag == 1);
  }
  /// <summary>
  /// Only the local player is affected; other Player objects keep their normal behaviour.
  /// </summary>
  static bool Local(Player player) =>
    lease.IsFrozen(Time.realtimeSinceStartup) && player != null && ReferenceEquals(player, Player.m_localPlayer);
  /// <summary>
  /// The parameter names must match those of SetControls for Harmony to bind these references.
  /// </summary>
  static void BeforeControls(Player __instance, ref Vector3 movedir, ref bool attack,
      ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
      ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
    if (!Local(__instance)) return;
    movedir = Vector3.zero;
    attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
      jump = crouch = run = autoRun = dodge = false;
  }
  static void AfterMove(Player __instance) {
    if (!Local(__instance)) return;
    Rigidbody body = __instance.GetComponent<Rigidbody>();
    if (body == null) return;
    // Vertical velocity is kept, so a frozen player can still fall.
    Vector3 velocity = body.linearVelocity;
    velocity.x = 0f; velocity.z = 0f;
    body.linearVelocity = velocity;
  }
  /// <summary>
  /// Returning false from a Harmony prefix skips the original method, so each of these actions is
  /// blocked while frozen.
  /// </summary>
  static bool BlockAction(Player __instance) => !Local(__instance);
  public static void Shutdown() {
    // Removes every patch and resets all state, so a later Initialize patches again from scratch.
    harmony?.UnpatchSelf(); harmony = null; registered = null; lease.Clear();
    controlsReady = false; connection = null; serverPeer = 0; generationKnown = false; generation = -1; log = null;
  }
}
