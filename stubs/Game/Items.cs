// Stand-in for the game's items (ItemDrop + ItemData, Inventory, ObjectDB, Localization): real data, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    /// <summary>The character whose pickup of this drop is under way.</summary>
    public Humanoid? m_pickupRequester;
    public Action<ItemDrop>? m_onDrop;
    private ZNetView? m_nview;

    private void Awake()
    {
        if (ZNetView.m_forceDisableInit) return;
        // A clone shares its prefab's item data; the drop gets its own.
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        ZDO? zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (zdo.GetInt("stack", -1) >= 0) Load();
        else SaveToZDO(m_itemData, zdo);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool IsPiece() => GetComponent<Piece>() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) =>
        m_nview != null && m_nview.IsValid() && !m_itemData.m_pickedUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOwn(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO()!.SetOwner(uid);
    }

    /// <summary>Merges nearby drops of the same item, owned here, into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_nview == null || !m_nview.IsOwner() || !m_itemData.m_shared.m_autoStack || m_itemData.m_dropPrefab == null) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || !other || other.m_itemData.m_dropPrefab != m_itemData.m_dropPrefab || !other.m_itemData.m_shared.m_autoStack
                || other.m_itemData.m_quality != m_itemData.m_quality || other.transform.parent
                || Vector3.Distance(other.transform.position, transform.position) > 4f || other.m_nview == null || !other.m_nview.IsOwner()) continue;
            int room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (room <= 0) break;
            int moved = Math.Min(room, other.m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack <= 0) other.m_nview.Destroy();
            else SaveToZDO(other.m_itemData, other.m_nview.GetZDO()!);
        }
        SaveToZDO(m_itemData, m_nview.GetZDO()!);
    }

    /// <summary>Reads the item's state from its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        ZDO? zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) LoadFromZDO(m_itemData, zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        m_pickupRequester = character;
        try { character.Pickup(gameObject); }
        finally { m_pickupRequester = null; }
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        m_nview?.GetZDO()?.Set("quality", quality);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName);
        zdo.Set("worldLevel", itemData.m_worldLevel);
        zdo.Set("pickedUp", itemData.m_pickedUp);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i, pair.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool("pickedUp", itemData.m_pickedUp);
        int count = zdo.GetInt("dataCount", -1);
        if (count < 0) return;
        itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < count; i++) itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Puts an item on the ground as a new drop (owned by the side that drops it).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab!, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>()!;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_onDrop?.Invoke(drop);
        SaveToZDO(drop.m_itemData, drop.m_nview!.GetZDO()!);
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject? m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Writes the item's state; the first value is its prefab's hash.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_worldLevel);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_pickedUp);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }

        /// <summary>Reads what <see cref="Save"/> wrote into <paramref name="item"/>; returns the prefab's hash.</summary>
        public static int Load(ZPackage pkg, ItemData item)
        {
            int prefab = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_pickedUp = pkg.ReadBool();
            int count = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++) { string key = pkg.ReadString(); item.m_customData[key] = pkg.ReadString(); }
            return prefab;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_autoStack = true;
            public bool m_equipable;
        }
    }
}

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action? m_onChanged;

    public Inventory(int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Equipment fills the inventory from the top row, everything else from the bottom.</summary>
    public bool TopFirst(ItemDrop.ItemData item) => item.m_shared.m_equipable;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Fills matching stacks first, then an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_autoStack)
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (stack.m_dropPrefab != item.m_dropPrefab || stack.m_quality != item.m_quality) continue;
                int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                if (moved <= 0) continue;
                stack.m_stack += moved;
                item.m_stack -= moved;
            }
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0) { Changed(); return false; }
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Stand-in: adds <paramref name="stack"/> of an item from the object database.</summary>
    public bool AddItem(string prefabName, int stack)
    {
        GameObject? prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_dropPrefab = prefab;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void Changed(bool save = true, bool silent = false)
    {
        if (!silent) m_onChanged?.Invoke();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject? GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    /// <summary>Stand-in: the items this world knows (name, shown name, stack size, qualities, equipment).</summary>
    internal void Populate()
    {
        (string name, string shown, int stack, int quality, bool equip)[] catalogue =
        {
            ("Wood", "Wood", 50, 1, false), ("Stone", "Stone", 50, 1, false), ("Resin", "Resin", 100, 1, false),
            ("Flint", "Flint", 50, 1, false), ("Coins", "Coins", 999, 1, false), ("Raspberry", "Raspberries", 50, 1, false),
            ("Honey", "Honey", 50, 1, false), ("TrophyDeer", "Deer trophy", 20, 1, false), ("CopperOre", "Copper ore", 30, 1, false),
            ("AxeStone", "Stone axe", 1, 4, true), ("SwordBronze", "Bronze sword", 1, 4, true), ("ShieldWood", "Wood shield", 1, 4, true),
            ("ArmorLeatherChest", "Leather tunic", 1, 4, true), ("Hammer", "Hammer", 1, 1, true),
        };
        foreach (var entry in catalogue)
        {
            string key = "item_" + entry.name.ToLowerInvariant();
            Localization.instance?.AddWord(key, entry.shown);
            GameObject prefab = Build(entry.name);
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>()!.m_itemData;
            data.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$" + key, m_maxStackSize = entry.stack, m_maxQuality = entry.quality, m_autoStack = entry.stack > 1, m_equipable = entry.equip,
            };
            data.m_dropPrefab = prefab;
            m_items.Add(prefab);
            ZNetScene.instance?.m_prefabs.Add(prefab);
        }
    }

    private static GameObject Build(string name)
    {
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
            go.AddComponent<ZNetView>();
            go.AddComponent<ItemDrop>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            return go;
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }
}

/// <summary>The game's translation of "$key" tokens into the shown words.</summary>
public class Localization
{
    public static Localization? instance;
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => words[key] = text;

    public string Localize(string text)
    {
        var result = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { result.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            result.Append(words.TryGetValue(key, out string word) ? word : "[" + key + "]");
            i = end;
        }
        return result.ToString();
    }
}
