/*
 * Places a server-held item into the local player's inventory under a 32-character token, writing
 * a receipt string into the character's custom data and saving the profile so that the item and
 * its record are saved together. RequestClaim starts one asynchronous "claim" request at a time.
 * Tick runs first in every entry point: it collects a finished request and drops it, and it clears
 * the retired tokens whenever the session generation changes. Receive answers "stored", "pending"
 * or "unchanged". Forget later removes the matching receipt and retires the token, so Receive
 * refuses that token for the rest of the generation.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Thing.Runtime;
internal static class ThingInventoryDelivery
{
    internal const string Receipt = "miteRen.Thing.DeliveryReceipt";
    /// <summary>
    /// Once the retired set holds 4096 tokens, Receive refuses new deliveries and Forget answers
    /// "pending" for tokens not already in it, until a generation change clears the set.
    /// </summary>
    private const int MaxRetired = 4096;
    private static readonly HashSet<string> retired = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1 so the first Tick on a ready session always sees a change, resetting any claim
    /// and emptying the retired set.
    /// </summary>
    private static long generation = -1;
    /// <summary>
    /// Holds at most one claim in flight, since RequestClaim refuses while it is set; Tick and
    /// ResetClaim clear it together with its cancellation source.
    /// </summary>
    private static Task<OperationResult<IReadOnlyList<string>>> claim;
    private static CancellationTokenSource cancellation;
    internal static bool RequestClaim(string token)
    {
        Tick();
        if (!ValidToken(token) || claim is not null || !Plugin.Ready ||
            !Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Session.AuthorityReady || Player.m_localPlayer == null) return false;
        cancellation = new CancellationTokenSource();
        // If InvokeAsync throws before returning a task, the new cancellation source is disposed
        // and cleared so the next request can start.
        try { claim = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<IReadOnlyList<string>, IReadOnlyList<string>>("cyribex.thing.inventory", new[] { "claim", token }, cancellation.Token); return true; }
        catch { cancellation.Dispose(); cancellation = null; return false; }
    }
    internal static void Tick()
    {
        if (!Cyribex.Crucible.Plugin.IsReady) { ResetClaim(); return; }
        long current = Cyribex.Crucible.Plugin.Session.Generation;
        if (generation != current) { ResetClaim(); retired.Clear(); generation = current; }
        if (claim is null || !claim.IsCompleted) return;
        // The result is read only to observe a fault; whether the claim succeeded is not used
        // here, and the slot is freed either way.
        try { claim.GetAwaiter().GetResult(); } catch { }
        claim = null; cancellation?.Dispose(); cancellation = null;
    }
    internal static string Receive(Player player, string token, string encoded, string digest, string persistentReceiverId, ItemSlot slot)
    {
        Tick();
        if (!Cyribex.Crucible.Plugin.IsReady || !BoundCharacter(player, persistentReceiverId) || !ValidToken(token) || !ValidDigest(digest)) return "unchanged";
        if (retired.Contains(token)) return "unchanged";
        if (!ThingInventory.ValidatePayload(encoded, slot, out ItemDrop.ItemData item)) return "unchanged";
        try { if (ThingInventory.Digest(encoded) != digest) return "unchanged"; } catch { return "unchanged"; }
        // For example, world UID 7, character 42, token t and digest d give "7:42:t:d"; only an
        // identical string counts as this same delivery.
        string expected = ReceiptText(token, digest, persistentReceiverId);
        if (player.m_customData.TryGetValue(Receipt, out string existing))
        {
            // A receipt for any other delivery blocks this one as "pending"; a matching receipt
            // means the item was already placed, so only the save is retried.
            if (existing != expected || !SaveCharacter(player)) return "pending";
            return "stored";
        }
        if (retired.Count >= MaxRetired) return "unchanged";
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NOT_SAVING)) return "unchanged";
        Inventory inventory = player.GetInventory();
        if (inventory is null || inventory.FindEmptySlot(inventory.TopFirst(item)).x < 0) return "unchanged";
        bool mutated = false;
        // The receipt is written before placement so that one save records both; it is removed
        // again only when placement left the inventory untouched.
        player.m_customData[Receipt] = expected;
        // If the clone was inserted but placement then failed or threw, the receipt stays and the
        // answer is "pending", so a retry is not delivered twice.
        try { if (!ThingInventoryPickup.PlaceDistinct(inventory, item, out mutated)) { if (!mutated) player.m_customData.Remove(Receipt); return mutated ? "pending" : "unchanged"; } }
        catch { if (!mutated) player.m_customData.Remove(Receipt); return mutated ? "pending" : "unchanged"; }
        return SaveCharacter(player) ? "stored" : "pending";
    }
    internal static string Forget(Player player, string token, string digest, string persistentReceiverId)
    {
        Tick();
        if (!Cyribex.Crucible.Plugin.IsReady || !BoundCharacter(player, persistentReceiverId) || !ValidToken(token) || !ValidDigest(digest)) return "pending";
        if (!retired.Contains(token) && retired.Count >= MaxRetired) return "pending";
        // With no receipt there is nothing to undo, so the token is retired at once.
        if (!player.m_customData.TryGetValue(Receipt, out string existing)) { retired.Add(token); return "forgotten"; }
        if (existing != ReceiptText(token, digest, persistentReceiverId)) return "pending";
        player.m_customData.Remove(Receipt);
        if (SaveCharacter(player)) { retired.Add(token); return "forgotten"; }
        // If saving without the receipt fails, the receipt is restored and the token stays
        // unretired.
        player.m_customData[Receipt] = existing; return "pending";
    }
    private static bool BoundCharacter(Player player, string character)
    {
        // Only the local player qualifies, and its invariant-printed player ID must equal the
        // given string, which must also parse as a nonzero long; this also guarantees
        // ZNet.instance for ReceiptText.
        return player != null && Player.m_localPlayer == player && player.m_customData is not null && ZNet.instance != null &&
            Game.instance?.GetPlayerProfile() is not null && player.GetPlayerID().ToString(CultureInfo.InvariantCulture) == character && long.TryParse(character, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id) && id != 0;
    }
    private static string ReceiptText(string token, string digest, string character) =>
        ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ":" + character + ":" + token + ":" + digest;
    private static bool SaveCharacter(Player player)
    {
        try
        {
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile is null || Player.m_localPlayer != player || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NOT_SAVING)) return false;
            profile.SavePlayerData(player);
            return profile.Save();
        }
        catch { return false; }
    }
    private static bool ValidToken(string token) => token is { Length: 32 } && token.All(Hex);
    private static bool ValidDigest(string digest) => digest is { Length: 64 } && digest.All(Hex);
    /// <summary>
    /// Only lowercase hex counts, so an uppercase token or digest is rejected.
    /// </summary>
    private static bool Hex(char value) => value is >= '0' and <= '9' or >= 'a' and <= 'f';
    private static void ResetClaim()
    {
        cancellation?.Cancel();
        // The continuation runs only for a faulted task and reads its Exception, so the fault is
        // observed after the reference is dropped.
        if (claim is not null)
            claim.ContinueWith(static task => _ = task.Exception, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
        claim = null;
        cancellation?.Dispose();
        cancellation = null;
    }
    /// <summary>
    /// Leaves the retired set and the stored generation as they are.
    /// </summary>
    internal static void Shutdown() => ResetClaim();
}
