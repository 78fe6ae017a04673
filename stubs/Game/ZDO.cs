// Stand-in for the game's networked object data: ZDOID, ZDO, ZDOMan, ZDOVars (in-memory, not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps networked object data in process memory. ZDOMan builds each id from the creating side's
/// uid plus a counter that starts at 1, records the object and makes that side its owner. Values
/// are boxed in one dictionary keyed by the string hash, and a getter returns its default whenever
/// the stored value has another type, so a long read with GetInt gives 0. Every Set and SetOwner
/// raises m_dataRevision, and the position follows the attached view while there is one.
/// </summary>
public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object? obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Keys the game stores on character objects.</summary>
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public uint m_dataRevision;
    private Vector3 position;
    private long owner;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    /// <summary>The loaded instance of this object, if any (the one process holds every instance).</summary>
    public ZNetView? m_view;

    public Vector3 GetPosition() => m_view != null ? m_view.transform.position : position;
    public void SetPosition(Vector3 pos) { position = pos; if (m_view != null) m_view.transform.position = pos; }

    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZNet.GetUID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        owner = uid;
        m_dataRevision++;
    }

    public void Set(string name, string value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), (object)value);
    public void Set(int hash, string value) => Set(hash, (object)value);
    public void Set(int hash, long value) => Set(hash, (object)value);
    private void Set(int hash, object value) { values[hash] = value; m_dataRevision++; }

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0) => values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan? instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint nextId = 1;

    /// <summary>A new object, identified and owned by the side that creates it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long uid = ZNet.GetUID();
        ZDO zdo = new ZDO { m_uid = new ZDOID(uid, nextId++), m_prefab = prefabHash };
        zdo.SetPosition(position);
        zdo.SetOwner(uid);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO? GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_view = null;
    }
}
