/*
 * Declares the Admin panel's vocabulary of actions, rights, pages, verdicts and phases, plus three
 * pieces of logic. ItemSlot is an immutable image of one inventory slot with a tab-separated text
 * form and a strict parser; the escrow journal stores and compares that text. TransferLedger holds
 * take and delete requests keyed by token: Begin admits a request, and each later method moves it
 * one phase forward only from the phases it allows, returning false otherwise. SettingsAccess
 * reduces the settings permission to one boolean rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Thing.Moderation;

namespace ZalraRia.Thing.Admin;

/// <summary>
/// Every action of the Admin panel. Pure: no UI, no paths, no clocks.
/// </summary>
public enum ThingAction
{
    // Reference data
    ListPlayers = 0,
    // Moderation
    Kick = 1,
    /// <summary>
    /// The explicit values fix each action's number regardless of declaration order.
    /// </summary>
    Ban = 2,
    TempBan = 3,
    Unban = 4,
    PermitAdd = 5,
    PermitRemove = 6,
    // Player
    TeleportTo = 7,
    Bring = 8,
    Mute = 9,
    Unmute = 10,
    FreezePlayer = 11,
    UnfreezePlayer = 12,
    Warn = 13,
    AuditView = 14,
    // Admin list
    AdminListView = 15,
    AdminListEdit = 16,
    // Communication
    Broadcast = 17,
    MessageOfTheDay = 18,
    Announcements = 19,
    Shutdown = 20,
    CancelShutdown = 21,
    // World
    SaveWorld = 22,
    GlobalTime = 23,
    ReleaseTime = 24,
    ResetDungeons = 25,
    ResetResources = 26,
    RegenerateNature = 27,
    RegenerationPage = 28,
    TerrainReset = 29,
    RemoveDrops = 30,
    WardOverride = 31,
    ShowSeed = 32,
    PoiService = 33,
    // Server configuration
    RemoteConfigRead = 34,
    RemoteConfigWrite = 35,
    // Spawn
    HexSpawn = 36,
    // Grant articles
    PermitListView = 37,
    GrantEdit = 38,
    // Inventory management
    InventoryView = 39,
    InventoryTake = 40,
    InventoryDelete = 41
}

/// <summary>Which rights a grant may carry.</summary>
[Flags]
public enum AdminRight
{
    None = 0,
    /// <summary>
    /// Each right is a single bit, so a grant combines rights with |; All is the union of the
    /// seven.
    /// </summary>
    World = 1 << 0,
    Spawn = 1 << 1,
    Teleport = 1 << 2,
    Freeze = 1 << 3,
    Inventory = 1 << 4,
    Ward = 1 << 5,
    SubAdmin = 1 << 6,
    /// <summary>Every right above.</summary>
    All = World | Spawn | Teleport | Freeze | Inventory | Ward | SubAdmin
}

public enum ActionGate
{
    None,
    AdminListEditable,
    RemoteConfigEditing,
    WardOverrideAllowed
}

/// <summary>The Admin panel's pages, in order.</summary>
public enum AdminPage
{
    People,
    ModerationLog,
    Messages,
    World,
    Regeneration,
    ServerConfig
}

/// <summary>Result codes of a permission check.</summary>
public enum Verdict
{
    Allowed,
    AllowedOwnPiecesOnly,
    NotAdmin,
    NoOtherPlayers,
    NeedsDelve,
    DisabledByServer,
    ProductOff,
    NeedsRelay
}

/// <summary>Audit outcomes. <see cref="Verdict.Allowed"/> means "the rules
/// allowed it", not "it succeeded" — these three carry the truth.</summary>
public enum AuditOutcome
{
    Done,
    Refused,
    Failed
}

/// <summary>Where this instance runs.</summary>
public enum ThingRole
{
    SinglePlayer,
    Host,
    DedicatedServer,
    Client
}

/// <summary>Lifecycle of one inventory take or delete request.</summary>
public enum TransferPhase
{
    Armed,
    Removed,
    Delivered,
    Restore,
    Restored,
    DeleteArmed,
    DeleteReady,
    Deleted,
    Failed
}

/// <summary>Where a taken item was delivered.</summary>
public enum TransferWhere
{
    Inventory,
    Feet
}

/// <summary>One exact inventory image.</summary>
public readonly struct ItemSlot
{
    /// <summary>
    /// A null prefab or digest becomes an empty string. The default durability of -1 marks a slot
    /// without durability.
    /// </summary>
    public ItemSlot(string prefab, int stack, int quality, int x, int y,
        long crafter, int variant, float durability = -1f, string imageDigest = "")
    {
        Prefab = prefab ?? "";
        Stack = stack;
        Quality = quality;
        X = x;
        Y = y;
        Crafter = crafter;
        Variant = variant;
        Durability = durability;
        ImageDigest = imageDigest ?? "";
    }

    public string Prefab { get; }
    public int Stack { get; }
    public int Quality { get; }
    public int X { get; }
    public int Y { get; }
    public long Crafter { get; }
    public int Variant { get; }
    /// <summary>
    /// Defaults to -1; HasIdentity needs a finite value of at least zero.
    /// </summary>
    public float Durability { get; }
    /// <summary>
    /// When this is empty, Text gives seven fields, for example "Sword\t1\t3\t2\t0\t42\t0".
    /// Otherwise Text appends Durability in round-trip "R" form and then the digest, for nine
    /// fields.
    /// </summary>
    public string ImageDigest { get; }

    /// <summary>True only for a slot that carries a durability and an image digest.
    /// Legacy slots keep their exact 7-field shape.</summary>
    public bool HasIdentity => Durability >= 0f && !float.IsInfinity(Durability) &&
        ValidDigest(ImageDigest);

    /// <summary>Compatibility shape 7/9 and digest-bearing exact shape 9.</summary>
    public string Text => string.Join("\t",
        Prefab,
        Stack.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Quality.ToString(System.Globalization.CultureInfo.InvariantCulture),
        X.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Crafter.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Variant.ToString(System.Globalization.CultureInfo.InvariantCulture))
    + (string.IsNullOrEmpty(ImageDigest) ? ""
        : "\t" + Durability.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
          + "\t" + ImageDigest);

    /// <summary>
    /// Fields in order: prefab, stack 1-9999, quality 1-100, x 0-32, y 0-32, signed crafter,
    /// variant 0-100. On failure the result is false and the slot is default.
    /// </summary>
    public static bool TryParse(string text, out ItemSlot slot)
    {
        slot = default;
        var parts = (text ?? "").Split('\t');
        if ((parts.Length != 7 && parts.Length != 9) || !ValidPrefab(parts[0])) return false;
        // NumberStyles.None refuses signs and whitespace, so "+1" or " 1" fails.
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var stack) ||
            stack < 1 || stack > 9999) return false;
        if (!int.TryParse(parts[2], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var quality) ||
            quality < 1 || quality > 100) return false;
        if (!int.TryParse(parts[3], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var x) || x < 0 || x > 32)
            return false;
        if (!int.TryParse(parts[4], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var y) || y < 0 || y > 32)
            return false;
        // Only the crafter field may be negative.
        if (!long.TryParse(parts[5], System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var crafter)) return false;
        if (!int.TryParse(parts[6], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var variant) ||
            variant < 0 || variant > 100) return false;
        var durability = -1f;
        var digest = "";
        if (parts.Length == 9)
        {
            // Nine fields need a finite durability of at least zero and a 64-character lowercase
            // hex digest, so every parsed nine-field slot has HasIdentity.
            if (!float.TryParse(parts[7], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out durability) ||
                float.IsNaN(durability) || float.IsInfinity(durability) ||
                durability < 0f || !ValidDigest(parts[8])) return false;
            digest = parts[8];
        }
        slot = new ItemSlot(parts[0], stack, quality, x, y, crafter, variant,
            durability, digest);
        return true;
    }
    /// <summary>
    /// The prefab must be non-blank, at most 128 characters, and contain no tab, CR, LF, pipe or
    /// space.
    /// </summary>
    public static bool ValidPrefab(string prefab) => !string.IsNullOrWhiteSpace(prefab) &&
        prefab.Length <= 128 && prefab.IndexOfAny(new[] { '\t', '\r', '\n', '|', ' ' }) < 0;
    private static bool ValidDigest(string value) => value != null && value.Length == 64 &&
        value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    /// <summary>
    /// Compares the seven legacy fields and ignores durability and digest.
    /// </summary>
    private bool SameFields(ItemSlot other) => Prefab == other.Prefab && Stack == other.Stack &&
        Quality == other.Quality && X == other.X && Y == other.Y &&
        Crafter == other.Crafter && Variant == other.Variant;
    /// <summary>Compatibility comparison: matching legacy 7-field slots and exact 9-field slots.</summary>
    public bool Same(ItemSlot other) => SameFields(other) && Durability == other.Durability &&
        ImageDigest == other.ImageDigest;
    /// <summary>Move-time candidate test: 9-field candidates additionally bind durability + digest.</summary>
    public bool Matches(ItemSlot item) => SameFields(item) &&
        (!HasIdentity || (Durability == item.Durability && ImageDigest == item.ImageDigest));
    /// <summary>Escrow payload test: a 9-field record binds the payload's independent digest.</summary>
    public bool MatchesPayload(ItemSlot decoded, string digest) => SameFields(decoded) &&
        (!HasIdentity || ImageDigest == digest);
}

/// <summary>One inventory take or delete request.</summary>
public sealed class ItemMove
{
    /// <summary>
    /// Only code in this assembly can construct a move. A delete request starts in DeleteArmed and
    /// a take in Armed.
    /// </summary>
    internal ItemMove(string token, string admin, string target, ItemSlot slot, bool delete)
    { Token = token; AdminId = admin; TargetId = target; Slot = slot; Delete = delete;
        Phase = delete ? TransferPhase.DeleteArmed : TransferPhase.Armed; }
    public string Token { get; }
    public string AdminId { get; }
    public string TargetId { get; }
    public ItemSlot Slot { get; }
    public bool Delete { get; }
    public TransferPhase Phase { get; internal set; }
    public TransferWhere Where { get; internal set; }
}

/// <summary>Single-threaded lifecycle authority for take and delete requests.</summary>
public sealed class TransferLedger
{
    /// <summary>
    /// Limit on moves in an active phase at once; finished moves do not count.
    /// </summary>
    public const int MaxActive = 32;
    /// <summary>
    /// Finished moves stay in the map, so a used token is refused by Begin until Clear.
    /// </summary>
    private readonly Dictionary<string, ItemMove> moves =
        new Dictionary<string, ItemMove>(StringComparer.Ordinal);
    public ItemMove Find(string token) => token != null && moves.TryGetValue(token, out var move)
        ? move : null;
    /// <summary>
    /// Drops every move, including those still Removed or in Restore.
    /// </summary>
    public void Clear() => moves.Clear();
    /// <summary>
    /// Fails this admin's delete requests that are still armed, except the one named by keep; a
    /// null or empty admin does nothing.
    /// </summary>
    public void ReleaseIdle(string admin, string keep = null)
    {
        if (string.IsNullOrEmpty(admin)) return;
        foreach (var move in moves.Values.Where(m => m.AdminId == admin && m.Token != keep &&
            m.Phase == TransferPhase.DeleteArmed).ToArray()) Fail(move.Token);
    }
    /// <summary>
    /// These counters scan every stored move on each read.
    /// </summary>
    public int Delivered => moves.Values.Count(m => m.Phase == TransferPhase.Delivered);
    public int Restored => moves.Values.Count(m => m.Phase == TransferPhase.Restored);
    public int Deleted => moves.Values.Count(m => m.Phase == TransferPhase.Deleted);
    public int InFlight => moves.Values.Count(m => m.Phase == TransferPhase.Removed ||
        m.Phase == TransferPhase.Restore);
    public ItemMove BeginTake(string admin, string target, ItemSlot slot, string token) =>
        Begin(admin, target, slot, token, false);
    public ItemMove BeginDelete(string admin, string target, ItemSlot slot, string token) =>
        Begin(admin, target, slot, token, true);
    /// <summary>
    /// Only a take moves to Removed, and only from Armed or Failed.
    /// </summary>
    public bool Removed(string token)
    {
        var move = Find(token); if (move == null || move.Delete ||
            (move.Phase != TransferPhase.Armed && move.Phase != TransferPhase.Failed)) return false;
        move.Phase = TransferPhase.Removed; return true;
    }
    /// <summary>
    /// Only a removed take can be delivered, and the place must be one of the two declared values,
    /// so an undefined cast value is refused.
    /// </summary>
    public bool DeliveredTo(string token, TransferWhere where)
    {
        var move = Find(token); if (move == null || move.Delete ||
            move.Phase != TransferPhase.Removed || (where != TransferWhere.Inventory &&
            where != TransferWhere.Feet)) return false;
        move.Where = where; move.Phase = TransferPhase.Delivered; return true;
    }
    /// <summary>
    /// A removed take that could not be delivered goes to Restore.
    /// </summary>
    public bool NeedsRestore(string token)
    {
        var move = Find(token); if (move == null || move.Delete || move.Phase != TransferPhase.Removed)
            return false;
        move.Phase = TransferPhase.Restore; return true;
    }
    /// <summary>
    /// No Delete check is needed here: only a take can reach Restore.
    /// </summary>
    public bool RestoredToOwner(string token)
    {
        var move = Find(token); if (move == null || move.Phase != TransferPhase.Restore) return false;
        move.Phase = TransferPhase.Restored; return true;
    }
    /// <summary>
    /// The delete path is DeleteArmed, then DeleteReady, then Deleted.
    /// </summary>
    public bool ConfirmDelete(string token)
    {
        var move = Find(token); if (move == null || !move.Delete || move.Phase != TransferPhase.DeleteArmed)
            return false;
        move.Phase = TransferPhase.DeleteReady; return true;
    }
    public bool DeletedFrom(string token)
    {
        var move = Find(token); if (move == null || !move.Delete || move.Phase != TransferPhase.DeleteReady)
            return false;
        move.Phase = TransferPhase.Deleted; return true;
    }
    /// <summary>
    /// A move can fail only before removal, from Armed, DeleteArmed or DeleteReady; Removed and
    /// Restore must finish through delivery or restore.
    /// </summary>
    public bool Fail(string token)
    {
        var move = Find(token); if (move == null || (move.Phase != TransferPhase.Armed &&
            move.Phase != TransferPhase.DeleteArmed && move.Phase != TransferPhase.DeleteReady))
            return false;
        move.Phase = TransferPhase.Failed; return true;
    }
    /// <summary>
    /// Returns null on any refusal instead of throwing.
    /// </summary>
    private ItemMove Begin(string admin, string target, ItemSlot slot, string token, bool delete)
    {
        if (!Actor(admin) || !GameListIdentity.Valid(target) || admin == target ||
            !Token(token) || string.IsNullOrEmpty(slot.Prefab) || moves.ContainsKey(token)) return null;
        // An admin may have one active move, and a target may be part of only one active move.
        // Example: while A is active on T, A cannot start on any target and nobody can start on T.
        if (moves.Values.Count(m => Active(m) &&
            (m.TargetId == target || m.AdminId == admin)) > 0) return null;
        if (moves.Values.Count(Active) >= MaxActive) return null;
        var move = new ItemMove(token, admin, target, slot, delete);
        moves[token] = move; return move;
    }
    /// <summary>
    /// Armed, Removed, Restore, DeleteArmed and DeleteReady count as active; Delivered, Restored,
    /// Deleted and Failed do not.
    /// </summary>
    private static bool Active(ItemMove move) => move.Phase == TransferPhase.Armed ||
        move.Phase == TransferPhase.Removed || move.Phase == TransferPhase.Restore ||
        move.Phase == TransferPhase.DeleteArmed || move.Phase == TransferPhase.DeleteReady;
    /// <summary>
    /// Admins may be "host", "server" or a valid identity; targets must be identities.
    /// </summary>
    private static bool Actor(string id) =>
        id == "host" || id == "server" || GameListIdentity.Valid(id);
    /// <summary>
    /// Tokens are 32 lowercase hex chars.
    /// </summary>
    private static bool Token(string token) => token != null && token.Length == 32 &&
        token.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
}

/// <summary>One-way states of an escrow record.</summary>
public enum EscrowState
{
    /// <summary>
    /// Validate's range check and its &gt;= DeleteRequested test rely on this declaration order.
    /// </summary>
    Prepared, CommitRequested, Committed, Released, Cancelled, ClaimRequested, Claimed,
    DeleteRequested, Deleted, DeleteCancelled
}

/// <summary>Result of a controlled inventory deletion.</summary>
public enum InventoryDeleteResult
{
    Pending,
    Deleted,
    Unchanged
}

/// <summary>Who may open the server settings.</summary>
public static class SettingsAccess
{
    /// <summary>
    /// Local authority alone is enough. Otherwise a listed admin needs both delegation and remote
    /// editing.
    /// </summary>
    public static bool CanConfigure(bool localAuthority, bool listedAdmin, bool delegated,
        bool remoteEditing) => localAuthority || (listedAdmin && delegated && remoteEditing);
}
