/*
 * Keeps escrowed item drops out of players' hands through Harmony patches that read two values the
 * server stores on each drop's ZDO. A non-empty escrow string blocks pickup and ownership
 * requests, and on non-server peers it also blocks owner changes. When the local player touches a
 * drop marked "available:<token>", a claim is requested through ThingInventoryDelivery instead of
 * a pickup. A distinct flag stops auto-stacking and, on load, turns off the drop's auto-stack
 * setting. PlaceDistinct puts a clone of an item into one exact empty slot for the delivery code.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace ZalraRia.Thing.Runtime;
internal static class ThingInventoryPickup
{
    // The keys the server writes when it stages a pickup (ThingInventory.Stage and Release).
    private const string Distinct = ThingInventory.Distinct;
    private const string Escrow = ThingInventory.Seal;
    private static Harmony harmony;
    /// <summary>
    /// A shallow copy taken through reflection, so Protect can change a drop's shared data without
    /// touching the object that other items still reference.
    /// </summary>
    private static readonly MethodInfo cloneShared = AccessTools.Method(typeof(object), "MemberwiseClone");
    internal static void Initialize()
    {
        if (harmony is not null) return;
        Harmony next = new("com.cyribex.thing.inventory-escrow");
        // If any patch fails, the patches already applied are removed and the error is rethrown,
        // leaving harmony null so that a later call can try again.
        try
        {
            next.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.CanPickup)),
                prefix: Method(nameof(CanPickup)));
            next.Patch(AccessTools.Method(typeof(ItemDrop), "RPC_RequestOwn"),
                prefix: Method(nameof(RequestOwn)));
            next.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems)),
                prefix: Method(nameof(AutoStack)));
            next.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Load)),
                postfix: Method(nameof(Loaded)));
            next.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Pickup)),
                prefix: Method(nameof(BeginDropPickup)));
            next.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup)),
                prefix: Method(nameof(BeginPickup)));
            next.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner)),
                prefix: Method(nameof(KeepServerOwner)));
            harmony = next;
        }
        catch { next.UnpatchSelf(); throw; }
    }
    private static HarmonyMethod Method(string name) => new(typeof(ThingInventoryPickup), name);
    private static ZDO Data(ItemDrop drop)
    {
        ZNetView view = drop == null ? null : drop.GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }
    private static bool IsDistinct(ItemDrop drop) =>
        Data(drop)?.GetBool(Distinct, false) ?? false;
    private static bool Sealed(ItemDrop drop) =>
        !string.IsNullOrEmpty(Data(drop)?.GetString(Escrow, ""));
    private static bool CanPickup(ItemDrop __instance, ref bool __result)
    {
        if (!Sealed(__instance)) return true;
        // Returning false from a prefix skips the original, so the __result set here is the answer
        // callers see.
        __result = false;
        return false;
    }
    private static bool RequestOwn(ItemDrop __instance) => !Sealed(__instance);
    private static bool AutoStack(ItemDrop __instance) => !IsDistinct(__instance);
    /// <summary>
    /// Non-server peers drop every owner change on an escrowed ZDO, and the server replaces the
    /// requested owner with its own UID, so the drop stays owned by the server.
    /// </summary>
    private static bool KeepServerOwner(ZDO __instance, ref long __0)
    {
        if (string.IsNullOrEmpty(__instance.GetString(Escrow, ""))) return true;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
        __0 = ZNet.GetUID();
        return true;
    }
    private static void Loaded(ItemDrop __instance)
    {
        if (IsDistinct(__instance)) Protect(__instance);
    }
    internal static void Protect(ItemDrop drop)
    {
        // Nothing happens when shared data is missing or auto-stack is already off, which also
        // keeps a drop from being cloned twice.
        if (drop?.m_itemData?.m_shared is null || !drop.m_itemData.m_shared.m_autoStack) return;
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)cloneShared.Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_shared.m_autoStack = false;
    }
    private static bool BeginPickup(Humanoid __instance, UnityEngine.GameObject __0, ref bool __result)
    {
        string value = (__0 == null ? null : Data(__0.GetComponent<ItemDrop>())?.GetString(Escrow, "")) ?? "";
        if (value.Length == 0) return true;
        // Any non-empty escrow value blocks the pickup; only an "available:" value met by the
        // local player also requests a claim with the text after the prefix.
        if (value.StartsWith("available:", StringComparison.Ordinal) && (object)__instance == Player.m_localPlayer)
            ThingInventoryDelivery.RequestClaim(value["available:".Length..]);
        __result = false;
        return false;
    }
    private static bool BeginDropPickup(ItemDrop __instance, Humanoid __0)
    {
        string value = Data(__instance)?.GetString(Escrow, "") ?? "";
        if (value.Length == 0) return true;
        if (value.StartsWith("available:", StringComparison.Ordinal) && (object)__0 == Player.m_localPlayer)
            ThingInventoryDelivery.RequestClaim(value["available:".Length..]);
        return false;
    }
    internal static bool PlaceDistinct(Inventory inventory, ItemDrop.ItemData item) => PlaceDistinct(inventory, item, out _);
    internal static bool PlaceDistinct(Inventory inventory, ItemDrop.ItemData item, out bool inserted)
    {
        inserted = false;
        // Uses the same slot search as Receive, so the slot Receive found free is the one targeted
        // here.
        Vector2i target = inventory.FindEmptySlot(inventory.TopFirst(item));
        if (target.x < 0) return false;
        // The clone, not the caller's item, goes unequipped into exactly the target slot, added
        // straight to the list so it is not merged into an existing stack.
        ItemDrop.ItemData clone = item.Clone();
        clone.m_gridPos = target;
        clone.m_equipped = false;
        inventory.m_inventory.Add(clone);
        // inserted is set before Changed runs, so if Changed throws the caller still knows that
        // the inventory was altered.
        inserted = true;
        inventory.Changed(true, false);
        return true;
    }
    internal static void Shutdown() { }
}
