// Stand-in for the game's scene of networked objects (ZNetView, ZNetScene): every loaded object with its ZDO.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while prefabs are built: their views get no ZDO.</summary>
    public static bool m_forceDisableInit;

    public ZDO? m_zdo;
    private bool prefab;

    private void Awake()
    {
        // A clone of a prefab is a new object, even though it copied the prefab's fields.
        prefab = m_forceDisableInit;
        Init();
    }

    private void OnDestroy() => ZNetScene.instance?.Forget(this);

    /// <summary>Gives a loaded object its ZDO (created by, and owned by, the side that creates it).</summary>
    private void Init()
    {
        if (prefab || !this || m_zdo != null && m_zdo.m_view == this || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
        m_zdo.m_view = this;
        ZNetScene.instance?.Track(this);
    }

    public ZDO? GetZDO()
    {
        if (m_zdo == null || m_zdo.m_view != this) Init();
        return m_zdo != null && m_zdo.m_view == this ? m_zdo : null;
    }

    public bool IsValid() => this && GetZDO() != null && ZDOMan.instance?.GetZDO(m_zdo!.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo!.IsOwner();
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    internal void Track(ZNetView view) => m_instances[view.m_zdo!] = view;

    internal void Forget(ZNetView view)
    {
        if (view.m_zdo != null && m_instances.TryGetValue(view.m_zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(view.m_zdo);
    }

    public GameObject? FindInstance(ZDOID id)
    {
        ZDO? zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView? view = zdo == null ? null : FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView? FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    /// <summary>Removes the object from the world: its data and its loaded instance.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView? view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null && view.m_zdo.m_view == view)
        {
            ZDOMan.instance?.DestroyZDO(view.m_zdo);
            Forget(view);
        }
        Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
}
