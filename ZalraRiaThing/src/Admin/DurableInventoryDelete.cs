namespace ZalraRia.Thing.Admin {
/// <summary>
/// One settled effect. Power loss replays the same owner-bound receipt and saves
/// the choice each time until the new state is durable.
/// </summary>
public interface IInventoryDeleteOwner {
    /// <summary>
    /// Empty means no decision has been made yet. Otherwise it holds the receipt (deleted) or
    /// "unchanged:" plus the receipt.
    /// </summary>
    string Receipt { get; set; }
    bool MatchesReservation();
    void Prepare();
    void Remove();
    bool ContainsReservedItem();
    bool Save();
}
public static class DurableInventoryDelete {
    /// <summary>
    /// Idempotent per receipt: once a receipt is recorded, a replay only saves again and reports
    /// the same outcome, so a delete is never repeated.
    /// </summary>
    public static InventoryDeleteResult Apply(IInventoryDeleteOwner owner, string receipt) {
        if (owner == null || string.IsNullOrEmpty(receipt)) throw new System.ArgumentException("A delete owner and receipt are required.");
        var unchanged = "unchanged:" + receipt;
        if (owner.Receipt.Length != 0) {
            // A different receipt already recorded keeps this one Pending. A save that fails also
            // stays Pending so the call can be retried.
            if (owner.Receipt != receipt && owner.Receipt != unchanged || !owner.Save()) return InventoryDeleteResult.Pending;
            return owner.Receipt == receipt ? InventoryDeleteResult.Deleted : InventoryDeleteResult.Unchanged;
        }
        if (!owner.MatchesReservation()) {
            owner.Receipt = unchanged;
            return owner.Save() ? InventoryDeleteResult.Unchanged : InventoryDeleteResult.Pending;
        }
        try { owner.Prepare(); } catch { return InventoryDeleteResult.Pending; }
        // Preparing may have changed the inventory, so the reservation is
        // checked again before anything is removed.
        if (!owner.MatchesReservation()) {
            owner.Receipt = unchanged;
            return owner.Save() ? InventoryDeleteResult.Unchanged : InventoryDeleteResult.Pending;
        }
        owner.Receipt = receipt;
        // A failed removal is ignored here; the recheck below decides what happened from the
        // actual inventory.
        try { owner.Remove(); } catch { }
        // If the item survived, the outcome is recorded as unchanged, so Deleted is reported only
        // when it is really gone.
        if (owner.ContainsReservedItem()) owner.Receipt = unchanged;
        if (!owner.Save()) return InventoryDeleteResult.Pending;
        return owner.Receipt == receipt ? InventoryDeleteResult.Deleted : InventoryDeleteResult.Unchanged;
    }
}
}
