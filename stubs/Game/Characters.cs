// Stand-in for the game's characters (Character, Humanoid, Player, PlayerProfile, Game, SaveSystem): in-memory players that move, teleport and pick up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxAirAltitude = -10000f;
    public ZNetView m_nview = null!;

    public ZDO? GetZDO() => m_nview != null ? m_nview.GetZDO() : null;
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsTeleporting() => false;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes a drop into the inventory; the drop leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop? drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        int before = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            // Whatever did not fit stays on the ground.
            drop.m_itemData.m_stack = item.m_stack;
            ItemDrop.SaveToZDO(drop.m_itemData, drop.GetComponent<ZNetView>()!.GetZDO()!);
            return item.m_stack < before;
        }
        drop.m_itemData.m_pickedUp = true;
        ZNetScene.instance!.Destroy(go!);
        return true;
    }

    public void EquipItem(ItemDrop.ItemData item) { if (item.m_shared.m_equipable && m_inventory.ContainsItem(item)) item.m_equipped = true; }
    public void UnequipItem(ItemDrop.ItemData? item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }
}

public class Player : Humanoid
{
    public static readonly List<Player> s_players = new List<Player>();
    private static Player? s_hostPlayer;

    /// <summary>The player of the side that is running now.</summary>
    public static Player? m_localPlayer
    {
        // Unlike the game, where m_localPlayer is a plain static field, this stub works it out on
        // each read from StandIn.Side: the player the host spawned, or else the player whose ZDO
        // uid matches the current peer's character ID.
        get
        {
            ZNetPeer? side = StandIn.Side;
            if (side == null) return s_hostPlayer ? s_hostPlayer : null;
            return s_players.FirstOrDefault(p => p && p.GetZDO()?.m_uid == side.m_characterID && !side.m_characterID.IsNone());
        }
    }

    public long m_playerID;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 5f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_teleportCooldown = 10f;
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public Vector3 m_moveDir;
    public bool m_run;
    private float lastStep = float.NaN;

    private void Awake()
    {
        if (ZNetView.m_forceDisableInit) return;
        m_nview = GetComponent<ZNetView>()!;
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public override bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the move direction and the run flags are kept. The attack, block, jump, crouch and
        // dodge arguments are ignored here, while the game's Player acts on them.
        m_moveDir = movedir;
        m_run = run || autoRun;
    }

    /// <summary>
    /// The physics step: the body moves by its velocity and stands on the ground, a teleport lands after a second,
    /// and the player's own movement and nearby drops are taken up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float now = Time.time;
        float dt = float.IsNaN(lastStep) ? 0f : now - lastStep;
        lastStep = now;
        if (dt <= 0f) return;
        Rigidbody? body = GetComponent<Rigidbody>();
        Vector3 position = transform.position;
        if (body != null) position += new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z) * dt;
        if (Heightmap.GetHeight(position, out float ground)) position.y = ground;
        transform.position = position;
        m_teleportCooldown += dt;
        if (m_teleporting)
        {
            m_teleportTimer += dt;
            if (m_teleportTimer >= 1f)
            {
                transform.position = m_teleportTargetPos;
                transform.rotation = m_teleportTargetRot;
                m_teleporting = false;
                m_teleportCooldown = 0f;
            }
        }
        if (body != null && !IsDead())
        {
            float speed = m_run ? m_runSpeed : m_walkSpeed;
            body.linearVelocity = new Vector3(m_moveDir.x * speed, body.linearVelocity.y, m_moveDir.z * speed);
        }
        if (ReferenceEquals(this, m_localPlayer) && !IsDead()) AutoPickup();
    }

    /// <summary>The player's input on its own side: the Use key (E) interacts with the nearest drop within reach.</summary>
    private void Update()
    {
        if (!ReferenceEquals(this, m_localPlayer) || IsDead() || !Input.GetKeyDown(KeyCode.E)) return;
        ItemDrop? near = ItemDrop.s_instances.Where(d => d && !d.transform.parent && Vector3.Distance(d.transform.position, transform.position) <= m_maxInteractDistance)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();
        if (near != null) Interact(near.gameObject, false, false);
    }

    private void AutoPickup()
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (!drop || !drop.m_autoPickup || drop.transform.parent || drop.GetComponent<Rigidbody>() is Rigidbody body && body.isKinematic) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange || !drop.CanPickup(true)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    /// <summary>Uses the item in the given hotbar slot (1-8): equipment is worn or taken off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData? item = m_inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos.x == index - 1 && i.m_gridPos.y == 0);
        if (item == null) return;
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // Only item drops can be used here, and any other object gives false. The game's Player
        // interacts with any object that has an Interactable component, such as doors and chests.
        ItemDrop? drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        drop.Pickup(this);
        return true;
    }

    /// <summary>The build-mode ghost; this stand-in world has no build mode, so there is nothing to place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt) { }

    /// <summary>Stand-in: a character for the side that is running now, at <paramref name="position"/>.</summary>
    public static Player Spawn(string name, Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0, 0.9f, 0);
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        Player player = go.AddComponent<Player>();
        // The player's zone is loaded now that the player is in it: they stand on its ground.
        if (Heightmap.GetHeight(position, out float ground)) go.transform.position = new Vector3(position.x, ground, position.z);
        player.m_name = name;
        player.m_playerID = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
        ZDO zdo = player.GetZDO()!;
        zdo.Set(ZDOVars.s_playerID, player.m_playerID);
        zdo.Set(ZDOVars.s_playerName, name);
        if (StandIn.Side == null) s_hostPlayer = player;
        Game.instance?.SetPlayerProfile(new PlayerProfile(name, player.m_playerID));
        return player;
    }

    /// <summary>Stand-in: the player prefab, whose values are the defaults.</summary>
    internal static GameObject Prefab()
    {
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            go.AddComponent<Player>();
            ZNetScene.instance?.m_prefabs.Add(go);
            return go;
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }
}

/// <summary>A character's saved data on the player's own machine.</summary>
public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;
    public string m_filename;
    private byte[] playerData = Array.Empty<byte>();

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
        m_filename = string.Concat(playerName.Where(char.IsLetterOrDigit)).ToLowerInvariant();
    }

    /// <summary>Takes the character's inventory and custom data into the profile.</summary>
    public void SavePlayerData(Player player)
    {
        var package = new ZPackage();
        package.Write(player.m_customData.Count);
        foreach (KeyValuePair<string, string> pair in player.m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
        List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
        package.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            package.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            item.Save(package);
        }
        playerData = package.GetArray();
    }

    /// <summary>Writes the profile to its file in the characters folder.</summary>
    public bool Save()
    {
        string folder = Path.Combine(ZNet.instance != null ? ZNet.instance.m_saveFolder : ".", "characters");
        Directory.CreateDirectory(folder);
        var package = new ZPackage();
        package.Write(m_playerName);
        package.Write(m_playerID);
        package.Write(playerData);
        File.WriteAllBytes(Path.Combine(folder, m_filename + ".fch"), package.GetArray());
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game? instance;
    public GameObject? m_playerPrefab;
    private readonly PerSide<PlayerProfile?> profiles = new PerSide<PlayerProfile?>(() => null);

    public PlayerProfile? GetPlayerProfile() => profiles.Current;
    internal void SetPlayerProfile(PlayerProfile profile) => profiles.Current = profile;
}

[Flags]
public enum SaveSystemSessionFlags
{
    NOT_SAVING = 1,
    PlayerArchetypeSessionFlag = 2,
}

public static class SaveSystem
{
    public static SaveSystemSessionFlags s_sessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;
}
