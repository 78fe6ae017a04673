/*
 * Runs a two-step terrain reset console command. The client sends a preview with a radius; the
 * server checks the requester's rights and area, stores a single-use token that expires after 20
 * seconds, and replies with circle data that the client draws. A later confirm carrying that token
 * performs the reset, either on the server itself or, when another peer owns the area, by sending
 * a peer command to that peer and polling its reply. Client request tasks wait in static
 * collections until Tick drains them. Tick also drops expired previews and resets all state when
 * the session generation changes or WorldTools is switched off. Run refuses until Initialize has
 * registered the operation, and Shutdown disposes both registrations.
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
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Thing.Runtime;

public static class ThingTerrainCommands {
  private const string OperationId = "cyribex.thing.terrain";
  private const string OwnerCommand = "cyribex.thing.terrain_owner";
  private const string PreviewMarker = "THING_TERRAIN_PREVIEW";
  private const double PreviewSeconds = 20;
  /// <summary>
  /// Server-side previews, keyed by the requester's identity string (the socket host name, or
  /// "host" for local). A requester has at most one preview, and a new preview replaces the old
  /// one.
  /// </summary>
  private static readonly Dictionary<string, Preview> previews = new(StringComparer.Ordinal);
  /// <summary>
  /// Client-side request tasks that Tick drains; uiPending is the subset whose reply is also raised
  /// through UiReply.
  /// </summary>
  private static readonly List<Task<OperationResult<IReadOnlyList<string>>>> pending = new();
  private static readonly HashSet<Task<OperationResult<IReadOnlyList<string>>>> uiPending = new();
  private static IDisposable? operation;
  private static IDisposable? ownerCommand;
  private static GameObject? circle;
  private static Material? material;
  /// <summary>
  /// The last preview token this client received, which confirm sends back. ClearVisual empties it,
  /// so a confirm sent after that carries an empty token and the server answers terrain_expired.
  /// </summary>
  private static string token = "";
  private static DateTime visibleUntil;
  /// <summary>
  /// Tick compares this against the session generation; -1 after Shutdown makes the next Tick clear
  /// everything.
  /// </summary>
  private static long generation = -1;
  public static event Action<IReadOnlyList<string>>? UiReply;

  public static void Initialize(ProductRegistration registration) {
    generation = CruciblePlugin.Session.Generation;
    operation = CruciblePlugin.Services.Operations.Register(registration,
      new OperationDescriptor(OperationId, new Version(1, 0)),
      new Codec(),
      Apply);
    ownerCommand = CruciblePlugin.Services.PeerCommands.Register(registration,
      new OperationDescriptor(OwnerCommand, new Version(1, 0)),
      new Codec(),
      ApplyOwner);
  }

  /// <summary>
  /// Returns false only when the arguments are not a terrain command; every other outcome,
  /// including refusals and usage errors, returns true. NumberStyles.None rejects signs and
  /// whitespace, so "+5" and " 5" both print usage.
  /// </summary>
  public static bool Run(string[] args, bool fromUi = false) {
    if (args.Length == 0 ||
        !string.Equals(args[0], "terrain", StringComparison.OrdinalIgnoreCase)) return false;
    if (operation is null || !ThingModules.Active(ThingModule.WorldTools)) {
      Print("refused_product_off");
      return true;
    }

    string[] remote;
    if (args.Length == 2 && string.Equals(args[1], "cancel", StringComparison.OrdinalIgnoreCase)) {
      // Cancel removes the local circle and token right away, without waiting for the server's
      // reply.
      ClearVisual();
      remote = ["cancel"];
    } else if (args.Length == 2 && string.Equals(args[1], "confirm", StringComparison.OrdinalIgnoreCase)) {
      remote = ["confirm", token];
    } else if (args.Length == 2 && int.TryParse(args[1],
                 NumberStyles.None,
                 CultureInfo.InvariantCulture,
                 out var parsed) && parsed > 0 && parsed <= 50) {
      remote = ["preview", args[1]];
    } else {
      Print("terrain_usage");
      return true;
    }

    // The task is not awaited here; Tick picks it up once it completes.
    var task = CruciblePlugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>(
      OperationId, remote, CancellationToken.None);
    pending.Add(task);
    if (fromUi) uiPending.Add(task);
    return true;
  }

  private static OperationExecution<IReadOnlyList<string>> Apply(
    AuthorityContext context,
    IReadOnlyList<string> request) {
    // Refusals are returned as successful executions carrying one text line, so the client prints
    // them like any other reply.
    OperationExecution<IReadOnlyList<string>> Fail(string key) =>
      OperationExecution<IReadOnlyList<string>>.Success(Reply(key));

    var zNet = ZNet.instance;
    if (zNet == null || !zNet.IsServer() ||
        !ThingServer.Active || !ThingModules.Active(ThingModule.WorldTools) || Plugin.Settings is null)
      return Fail("refused_product_off");
    ZNetPeer? peer = null;
    // A remote sender is matched to a ready peer by its numeric uid. If no peer matches, steamId
    // stays empty and the request ends as terrain_incomplete.
    if (!context.IsLocal && long.TryParse(context.SenderId,
          NumberStyles.AllowLeadingSign,
          CultureInfo.InvariantCulture,
          out var senderId))
      peer = zNet.GetPeers().FirstOrDefault(p => p is not null && p.IsReady() && p.m_uid == senderId);
    var steamId = context.IsLocal ? "host" : peer?.m_socket?.GetHostName() ?? "";
    var player = context.IsLocal
      ? Player.m_localPlayer
      : peer is null
        ? null
        : ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>();
    if (steamId.Length == 0 || player == null || player.GetPlayerID() == 0)
      return Fail("terrain_incomplete");

    // Local callers are always admin. A remote caller needs both the context's admin flag and a
    // ZNet admin entry, because && binds tighter than ||.
    var admin = context.IsLocal || context.IsAdmin && zNet.IsAdmin(steamId);
    var topology = zNet.IsDedicated() ? ThingRole.DedicatedServer :
      zNet.GetPeers().Count > 0 ? ThingRole.Host : ThingRole.SinglePlayer;
    // Non-admins pass their own access rights from ThingAccess; admins pass AdminRight.None.
    var verdict = AdminCheck.Decide(ThingAction.TerrainReset,
      new RequestFacts(topology, context.IsLocal, admin, false, false,
        admin ? AdminRight.None : ThingAccess.Of(steamId)),
      Plugin.Settings.Rules());
    if (!AdminCheck.Permits(verdict)) return Fail(AdminCheck.TextKey(verdict));

    // Cancel needs only a permitted verdict and succeeds even if no preview exists.
    if (request.Count == 1 && request[0] == "cancel") {
      previews.Remove(steamId);
      context.MarkDecisionMade();
      return Fail("terrain_canceled");
    }

    if (request.Count != 2) return Fail("terrain_usage");
    if (request[0] == "preview") {
      // The old preview is dropped before validation, so a failed preview leaves no token that a
      // confirm could use.
      previews.Remove(steamId);
      if (!int.TryParse(request[1],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsed) || parsed is < 1 or > 50)
        return Fail("terrain_usage");
      var radius = TerrainReset.Radius(parsed,
        Plugin.Settings.Get(ThingSettings.World.TerrainMaxRadius));
      var center = player.transform.position;
      var failure = ThingTerrain.Check(center, radius, verdict, player.GetPlayerID());
      if (failure is not null) return Fail(failure);
      var issued = new Preview {
        Center = center,
        Radius = radius,
        PlayerId = player.GetPlayerID(),
        Token = Guid.NewGuid().ToString("N"),
        Expires = DateTime.UtcNow.AddSeconds(PreviewSeconds),
        Peer = peer
      };
      previews[steamId] = issued;
      context.MarkDecisionMade();
      // A seven-entry reply: marker, token, the center as round-trip floats, the radius, and the
      // display text. Tick recognizes it by that count and marker.
      return OperationExecution<IReadOnlyList<string>>.Success(new[] {
        PreviewMarker, issued.Token, F(center.x), F(center.y), F(center.z), radius.ToString(CultureInfo.InvariantCulture),
        ThingText.Format("terrain_preview", radius)
      });
    }

    // The stored preview is removed before the remaining checks, so a token works for one confirm
    // even when that confirm fails.
    if (request[0] != "confirm" ||
        !previews.TryGetValue(steamId, out var stored) ||
        request[1].Length == 0 || request[1] != stored.Token)
      return Fail("terrain_expired");
    previews.Remove(steamId);
    // The confirm must arrive before expiry, from the same peer object and player, with the radius
    // still within the current configured maximum. The player must also be within 2 units
    // horizontally of the stored center; for example, standing 3 units away yields
    // terrain_expired.
    if (DateTime.UtcNow > stored.Expires || !ReferenceEquals(stored.Peer, peer) ||
        stored.PlayerId != player.GetPlayerID() ||
        stored.Radius > Plugin.Settings.Get(ThingSettings.World.TerrainMaxRadius) ||
        Utils.DistanceXZ(player.transform.position, stored.Center) > 2f)
      return Fail("terrain_expired");

    var actor = new Moderation.Actor(steamId, player.GetPlayerName());
    // The area is checked again because the world may have changed since the preview.
    var recheck = ThingTerrain.Check(stored.Center, stored.Radius, verdict, stored.PlayerId);
    if (recheck is not null) return Fail(recheck);
    var owner = ThingTerrain.Owner(stored.Center, stored.Radius);
    // An owner of 0 means no peer could be resolved for the area, so nothing is reset.
    if (owner == 0) return Fail("terrain_ownership");
    context.MarkDecisionMade();
    // When the server owns the area, the reset runs here. changed is declared outside the try so
    // that the audit can record changes observed before an exception.
    if (owner == ZNet.GetUID()) {
      var changed = 0;
      try {
        var localOutcome = ThingTerrain.Reset(stored.Center, stored.Radius, verdict, stored.PlayerId, out changed);
        return Finish(actor, stored.Radius, localOutcome, changed);
      } catch (Exception error) {
        ThingServer.Audit(actor, ThingAction.TerrainReset, default, AuditOutcome.Failed,
          "outcome unknown; observed changes=" + changed + "; error=" + error.GetType().Name +
          "; no automatic retry");
        return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
      }
    }

    // Six fields: the center, the radius, the player id and a mode word. ApplyOwner rebuilds the
    // verdict from the mode word, "admin" for Allowed and "own" for anything else.
    string[] ownerRequest = {
      F(stored.Center.x), F(stored.Center.y), F(stored.Center.z), stored.Radius.ToString(CultureInfo.InvariantCulture),
      stored.PlayerId.ToString(CultureInfo.InvariantCulture), verdict == Verdict.Allowed ? "admin" : "own"
    };
    var task = CruciblePlugin.PeerCommandClient.SendAsync<IReadOnlyList<string>, IReadOnlyList<string>>(
      owner.ToString(CultureInfo.InvariantCulture), OwnerCommand, stored.Token, ownerRequest, CancellationToken.None);
    // The server does not block on the owner; the execution stays pending while PollOwner rechecks
    // the task.
    return PollOwner(task, actor, stored.Radius);
  }

  private static OperationExecution<IReadOnlyList<string>> ApplyOwner(
    PeerCommandContext context,
    IReadOnlyList<string> request) {
    // Runs on the peer that owns the area. It refuses remote callers unless the server connection
    // is verified.
    if ((!context.IsLocal && !context.ServerConnectionVerified) || !ThingModules.Active(ThingModule.WorldTools) ||
        request.Count != 6) return OperationExecution<IReadOnlyList<string>>.Rejected("TerrainOwnerUnavailable");
    // NumberStyles.Float accepts "NaN" and "Infinity", so those values are rejected explicitly
    // before a Vector3 is built.
    if (!float.TryParse(request[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
        !float.TryParse(request[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
        !float.TryParse(request[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ||
        !int.TryParse(request[3], out var radius) || radius is < 1 or > 50 ||
        !long.TryParse(request[4], out var playerId) || playerId == 0 ||
        request[5] is not ("admin" or "own") ||
        float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) ||
        float.IsNaN(z) || float.IsInfinity(z))
      return OperationExecution<IReadOnlyList<string>>.Rejected("MalformedTerrain");
    var center = new Vector3(x, y, z);
    var verdict = request[5] == "admin" ? Verdict.Allowed : Verdict.AllowedOwnPiecesOnly;
    var failure = ThingTerrain.Check(center, radius, verdict, playerId, true, false);
    // A check failure still returns Success with a change count of "0", and Finish then records it
    // as a plain refusal rather than a partial reset.
    if (failure is not null) return OperationExecution<IReadOnlyList<string>>.Success(new[] { failure, "0" });
    context.MarkDecisionMade();
    try {
      var localFailure = ThingTerrain.Reset(center, radius, verdict, playerId, out var changed, false);
      // The reply always has two entries: "ok" or a failure key, then the number of changes.
      return OperationExecution<IReadOnlyList<string>>.Success((new[] {
        localFailure ?? "ok", changed.ToString(CultureInfo.InvariantCulture)
      }));
    } catch {
      return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
    }
  }

  private static OperationExecution<IReadOnlyList<string>> PollOwner(
    Task<OperationResult<IReadOnlyList<string>>> task,
    Moderation.Actor actor,
    int radius) {
    // Pending carries a callback that reruns this same check on the same task until it completes.
    if (!task.IsCompleted)
      return OperationExecution<IReadOnlyList<string>>.Pending(() => PollOwner(task, actor, radius));
    // A faulted or unsuccessful send, a reply with the wrong shape, or a negative count leaves the
    // owner's outcome unknown. The request then becomes RecoveryRequired and is never retried.
    if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded ||
        task.Result.Reply.Count != 2 ||
        !int.TryParse(task.Result.Reply[1], NumberStyles.None, CultureInfo.InvariantCulture, out var changes) ||
        changes < 0) {
      ThingServer.Audit(actor, ThingAction.TerrainReset, default, AuditOutcome.Failed,
        "owner outcome unknown; no automatic retry");
      return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
    }

    return Finish(actor, radius, task.Result.Reply[0] == "ok" ? null : task.Result.Reply[0], changes);
  }

  private static OperationExecution<IReadOnlyList<string>> Finish(
    Moderation.Actor actor,
    int radius,
    string? failure,
    int changes) {
    // A failure after changes were made is a partial reset and needs recovery. A failure with 0
    // changes is audited as Refused, and a success as Done, recording the radius and count.
    if (failure is not null && changes > 0) {
      ThingServer.Audit(actor, ThingAction.TerrainReset, default, AuditOutcome.Failed,
        "partial terrain reset; observed changes=" + changes + "; failure=" + failure + "; no automatic retry");
      return OperationExecution<IReadOnlyList<string>>.RecoveryRequired();
    }

    ThingServer.Audit(actor, ThingAction.TerrainReset, default,
      failure is null ? AuditOutcome.Done : AuditOutcome.Refused,
      failure ?? "radius=" + radius + "; changes=" + changes);
    return OperationExecution<IReadOnlyList<string>>.Success(new[] {
      failure is null ? ThingText.Format("terrain_done", changes) : ThingText.Text(failure)
    });
  }

  public static void Tick() {
    var currentGeneration = CruciblePlugin.Session.Generation;
    // A new session or a disabled module discards every preview, task and visual, and nothing else
    // runs on that call.
    if (generation != currentGeneration || !ThingModules.Active(ThingModule.WorldTools)) {
      generation = currentGeneration;
      pending.Clear();
      uiPending.Clear();
      previews.Clear();
      ClearVisual();
      return;
    }

    if (previews.Count > 0)
      foreach (var key in previews.Where(p => p.Value.Expires < DateTime.UtcNow).Select(p => p.Key).ToArray())
        previews.Remove(key);
    if (pending.Count > 0)
      foreach (var task in pending.ToArray()) {
        if (!task.IsCompleted) continue;
        pending.Remove(task);
        var releaseUi = uiPending.Remove(task);
        // Every completed reply clears the circle and token. Only a new preview reply sets them
        // again, so after a confirm or cancel the client holds no token.
        ClearVisual();
        if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded) {
          Print("terrain_unknown");
          if (releaseUi) UiReply?.Invoke(new[] { ThingText.Text("terrain_unknown") });
          continue;
        }

        var reply = task.Result.Reply;
        if (reply.Count == 7 && reply[0] == PreviewMarker) {
          // The token is stored before Draw, so confirm still works when the UI is disabled and
          // nothing is drawn.
          token = reply[1];
          visibleUntil = DateTime.UtcNow.AddSeconds(PreviewSeconds);
          Draw(new Vector3(Parse(reply[2]), Parse(reply[3]), Parse(reply[4])), int.Parse(reply[5], CultureInfo.InvariantCulture));
          Console.instance?.Print(reply[6]);
        } else foreach (var message in reply) Console.instance?.Print(message);
        if (releaseUi) UiReply?.Invoke(reply);
      }
    // The circle is hidden and the token forgotten 20 seconds after the preview arrived.
    if (token.Length > 0 && DateTime.UtcNow > visibleUntil) ClearVisual();
  }

  /// <summary>
  /// Builds a closed 96-point loop at the given radius around the center, with an angle step of
  /// 2π/96 (3.75°). Each point is lifted to the terrain height where Heightmap reports one, then
  /// raised 0.15 units so the line stays visible above the ground.
  /// </summary>
  private static void Draw(Vector3 center, int radius) {
    if (!Plugin.AllowsUi) return;
    circle = new GameObject("Thing terrain preview");
    var line = circle.AddComponent<LineRenderer>();
    var shader = Shader.Find("Sprites/Default");
    if (shader == null) {
      // Destroys the half-built object and also empties the token.
      ClearVisual();
      return;
    }

    material = new Material(shader);
    line.sharedMaterial = material;
    line.startColor = line.endColor = Color.yellow;
    line.startWidth = line.endWidth = .08f;
    line.loop = true;
    line.useWorldSpace = true;
    line.positionCount = 96;
    for (var i = 0; i < 96; i++) {
      var angle = i * Mathf.PI * 2 / 96;
      var position = center + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
      if (Heightmap.GetHeight(position, out var height)) position.y = height;
      position.y += .15f;
      line.SetPosition(i, position);
    }
  }

  /// <summary>
  /// Wraps a single formatted text line as a reply.
  /// </summary>
  internal static IReadOnlyList<string> Reply(string key, params object[] values) =>
    new[] { ThingText.Format(key, values) };

  /// <summary>
  /// The "R" format with the invariant culture lets Parse and float.TryParse on the receiving side
  /// read back the same value.
  /// </summary>
  private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
  private static float Parse(string value) => float.Parse(value, CultureInfo.InvariantCulture);
  private static void Print(string key) => Console.instance?.Print(ThingText.Text(key));

  private static void ClearVisual() {
    // Unity's bool conversion is false for destroyed objects, so repeated calls are harmless.
    if (circle) UnityEngine.Object.Destroy(circle);
    if (material) UnityEngine.Object.Destroy(material);
    circle = null;
    material = null;
    token = "";
  }

  /// <summary>
  /// Detaches the tasks issued from the UI so that Tick neither prints their replies nor raises
  /// UiReply. The continuation reads each fault so that it is not left unobserved.
  /// </summary>
  internal static void ReleaseUiPending() {
    foreach (var task in uiPending) {
      pending.Remove(task);
      _ = task.ContinueWith(completed => _ = completed.Exception,
        TaskContinuationOptions.OnlyOnFaulted);
    }
    uiPending.Clear();
  }

  /// <summary>
  /// Besides disposing both registrations, this drops UiReply subscribers and sets generation to
  /// -1.
  /// </summary>
  public static void Shutdown() {
    operation?.Dispose();
    operation = null;
    ownerCommand?.Dispose();
    ownerCommand = null;
    pending.Clear();
    uiPending.Clear();
    UiReply = null;
    previews.Clear();
    generation = -1;
    ClearVisual();
  }

  /// <summary>
  /// One issued preview. Peer is null for the local host, and the confirm must match it by
  /// reference.
  /// </summary>
  private sealed class Preview {
    public Vector3 Center;
    public int Radius;
    public long PlayerId;
    public DateTime Expires;
    public ZNetPeer? Peer;
    public string Token = "";
  }

  /// <summary>
  /// Both registrations use this codec, which delegates to the RemoteAdmin string-list encoding.
  /// </summary>
  private sealed class Codec : IOperationCodec<IReadOnlyList<string>, IReadOnlyList<string>> {
    public byte[] EncodeRequest(IReadOnlyList<string> request) => RemoteAdmin.EncodeRequest(request);
    public IReadOnlyList<string> DecodeRequest(byte[] bytes) => RemoteAdmin.DecodeRequest(bytes);
    public byte[] EncodeReply(IReadOnlyList<string> reply) => RemoteAdmin.EncodeReply(reply);
    public IReadOnlyList<string> DecodeReply(byte[] bytes) => RemoteAdmin.DecodeReply(bytes);
  }
}
