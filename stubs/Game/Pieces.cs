// Stand-in for the game's built pieces and the objects drops can belong to (Piece, PrivateArea, TombStone, Container, Fish, ItemStand, Ship).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public long m_creator;

    private void Awake() { if (!ZNetView.m_forceDisableInit) s_allPieces.Add(this); }
    private void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) { m_creator = uid; GetComponent<ZNetView>()?.GetZDO()?.Set("creator", uid); }

    /// <summary>Stand-in: builds a piece of the given size, standing on <paramref name="position"/>, made by player <paramref name="creator"/>.</summary>
    public static Piece Place(string name, Vector3 position, Vector3 size, long creator)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0, size.y / 2, 0);
        Piece piece = go.AddComponent<Piece>();
        piece.SetCreator(creator);
        return piece;
    }
}

/// <summary>A ward: inside its radius only its builder and the players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() { if (!ZNetView.m_forceDisableInit) m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may act here: the ward's builder or a permitted player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocalAccess()
    {
        Player? local = Player.m_localPlayer;
        Piece? piece = GetComponent<Piece>();
        if (local == null) return false;
        return piece != null && piece.GetCreator() == local.GetPlayerID() || m_permitted.Contains(local.GetPlayerID());
    }

    /// <summary>False when an enabled ward covering the point denies the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.Where(a => a && a.IsEnabled() && a.IsInside(point, radius)).All(a => a.HaveLocalAccess());

    /// <summary>Stand-in: a ward built by player <paramref name="creator"/>.</summary>
    public static PrivateArea Place(Vector3 position, long creator, float radius = 32f)
    {
        Piece piece = Piece.Place("guard_stone", position, new Vector3(0.6f, 2f, 0.6f), creator);
        PrivateArea area = piece.gameObject.AddComponent<PrivateArea>();
        area.m_radius = radius;
        return area;
    }
}

/// <summary>What a dead player leaves: their carried items.</summary>
public class TombStone : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class Fish : MonoBehaviour { }

public class ItemStand : MonoBehaviour { }

public class Ship : MonoBehaviour { }
