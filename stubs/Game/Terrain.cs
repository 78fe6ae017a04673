// Stand-in for the game's zones and terrain (ZoneSystem, Heightmap, TerrainComp, TerrainModifier, ClutterSystem, EnvMan, Utils): flat ground plus edits, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem? instance;
    public const float c_ZoneSize = 64f;
    /// <summary>Zones within this many zones of a player are loaded.</summary>
    public int m_activeArea = 2;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public bool LocationsGenerated { get; private set; }

    public class ZoneLocation
    {
        public string m_prefabName = "";
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0, id.y * c_ZoneSize);

    /// <summary>A zone is loaded while some player is near it.</summary>
    public bool IsZoneLoaded(Vector2i zone)
    {
        foreach (Player player in Player.s_players)
        {
            if (!player) continue;
            Vector2i at = GetZone(player.transform.position);
            if (Math.Abs(at.x - zone.x) <= m_activeArea && Math.Abs(at.y - zone.y) <= m_activeArea) return true;
        }
        return false;
    }


    /// <summary>Stand-in: places the world's locations from its seed.</summary>
    internal void GenerateLocations(int seed)
    {
        var random = new System.Random(seed);
        string[] names = { "StartTemple", "Eikthyrnir", "GDKing", "Bonemass", "Vendor_BlackForest", "Crypt2", "TrollCave02", "Runestone_Meadows", "WoodHouse1", "SunkenCrypt4" };
        foreach (string name in names)
        {
            Vector3 position = name == "StartTemple" ? Vector3.zero
                : new Vector3((float)(random.NextDouble() * 8000 - 4000), 0, (float)(random.NextDouble() * 8000 - 4000));
            AddLocation(name, position, name == "StartTemple");
        }
        LocationsGenerated = true;
    }

    /// <summary>Stand-in: a location instance in the zone of <paramref name="position"/>.</summary>
    public void AddLocation(string prefabName, Vector3 position, bool placed)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefabName },
            m_position = position,
            m_placed = placed,
        };
    }
}

/// <summary>The ground of one zone: flat at its base height, raised or lowered where its compiler records edits.</summary>
public class Heightmap : MonoBehaviour
{
    private static readonly Dictionary<Vector2i, Heightmap> zones = new Dictionary<Vector2i, Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public float m_baseHeight = 32f;
    public int m_pokes;
    public bool IsDistantLod => false;

    /// <summary>The loaded zone's heightmap (made when first needed), or null where no zone is loaded.</summary>
    private static Heightmap? ForZone(Vector2i zone)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(zone)) return null;
        if (zones.TryGetValue(zone, out Heightmap map) && map) return map;
        var go = new GameObject("Terrain " + zone) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = ZoneSystem.GetZonePos(zone);
        map = go.AddComponent<Heightmap>();
        zones[zone] = map;
        return map;
    }

    public static Heightmap? FindHeightmap(Vector3 point) => ForZone(ZoneSystem.GetZone(point));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        Vector2i min = ZoneSystem.GetZone(point - new Vector3(radius, 0, radius));
        Vector2i max = ZoneSystem.GetZone(point + new Vector3(radius, 0, radius));
        for (int y = min.y; y <= max.y; y++)
            for (int x = min.x; x <= max.x; x++)
                if (ForZone(new Vector2i(x, y)) is Heightmap map && !heightmaps.Contains(map)) heightmaps.Add(map);
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0;
        Heightmap? map = FindHeightmap(worldPos);
        if (map == null) return false;
        height = map.HeightAt(worldPos);
        return true;
    }

    /// <summary>Base height plus the compiler's level and smooth deltas at the nearest vertex.</summary>
    public float HeightAt(Vector3 worldPos)
    {
        float height = m_baseHeight;
        TerrainComp? compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler == null) return height;
        int index = VertexIndex(worldPos);
        return index >= 0 && compiler.m_modifiedHeight[index] ? height + compiler.m_levelDelta[index] + compiler.m_smoothDelta[index] : height;
    }

    /// <summary>Index of the vertex nearest to a world point, in the (width+1)² grid, or -1 outside this zone.</summary>
    public int VertexIndex(Vector3 worldPos)
    {
        Vector3 origin = VertexMaskToWorld(0, 0);
        int x = Mathf.RoundToInt((worldPos.x - origin.x) / m_scale), z = Mathf.RoundToInt((worldPos.z - origin.z) / m_scale);
        return x < 0 || z < 0 || x > m_width || z > m_width ? -1 : z * (m_width + 1) + x;
    }

    public Vector3 VertexMaskToWorld(int x, int y) =>
        transform.position + new Vector3((x - m_width * 0.5f) * m_scale, 0, (y - m_width * 0.5f) * m_scale);

    /// <summary>Whether the modifier's square reaches into this zone.</summary>
    public bool TerrainVSModifier(TerrainModifier modifier)
    {
        Vector3 p = modifier.transform.position;
        float r = modifier.GetRadius(), half = m_width * m_scale * 0.5f;
        return Math.Abs(p.x - transform.position.x) <= half + r && Math.Abs(p.z - transform.position.z) <= half + r;
    }

    /// <summary>Asks for the mesh to be rebuilt.</summary>
    public void Poke(int lod, bool delayed) => m_pokes++;
}

/// <summary>The record of terrain edits in one zone, owned by whoever made them.</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly Dictionary<Vector2i, TerrainComp> compilers = new Dictionary<Vector2i, TerrainComp>();
    public ZNetView m_nview = null!;
    public int m_width = 64;
    public bool m_initialized;
    public bool[] m_modifiedHeight = Array.Empty<bool>();
    public float[] m_levelDelta = Array.Empty<float>();
    public float[] m_smoothDelta = Array.Empty<float>();
    public bool[] m_modifiedPaint = Array.Empty<bool>();
    public Color[] m_paintMask = Array.Empty<Color>();

    public static TerrainComp? FindTerrainCompiler(Vector3 point) =>
        compilers.TryGetValue(ZoneSystem.GetZone(point), out TerrainComp compiler) && compiler ? compiler : null;

    /// <summary>Stores the edit arrays in the compiler's ZDO.</summary>
    public void Save(bool delayed = false)
    {
        if (!m_nview.IsValid()) return;
        var package = new ZPackage();
        int n = (m_width + 1) * (m_width + 1);
        for (int i = 0; i < n; i++)
        {
            package.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { package.Write(m_levelDelta[i]); package.Write(m_smoothDelta[i]); }
            package.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { package.Write(m_paintMask[i].r); package.Write(m_paintMask[i].g); package.Write(m_paintMask[i].b); package.Write(m_paintMask[i].a); }
        }
        m_nview.GetZDO()!.Set("TCData", package.GetArray());
    }

    /// <summary>
    /// Stand-in: a terrain edit by the current side, raising (or lowering) the ground by <paramref name="delta"/>
    /// and painting it within <paramref name="radius"/> of <paramref name="center"/>. Returns the cells changed.
    /// </summary>
    public static int Edit(Vector3 center, float radius, float delta)
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(center, radius, maps);
        int changed = 0;
        foreach (Heightmap map in maps)
        {
            TerrainComp compiler = FindTerrainCompiler(map.transform.position) ?? Create(map);
            for (int z = 0; z <= compiler.m_width; z++)
                for (int x = 0; x <= compiler.m_width; x++)
                {
                    Vector3 vertex = map.VertexMaskToWorld(x, z);
                    if (Utils.DistanceXZ(vertex, center) > radius) continue;
                    int i = z * (compiler.m_width + 1) + x;
                    compiler.m_modifiedHeight[i] = true;
                    compiler.m_levelDelta[i] += delta;
                    compiler.m_modifiedPaint[i] = true;
                    compiler.m_paintMask[i] = new Color(1, 0, 0, 1);
                    changed++;
                }
            compiler.Save();
            map.Poke(0, false);
        }
        return changed;
    }

    private static TerrainComp Create(Heightmap map)
    {
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = map.transform.position;
        ZNetView view = go.AddComponent<ZNetView>();
        TerrainComp compiler = go.AddComponent<TerrainComp>();
        int n = (compiler.m_width + 1) * (compiler.m_width + 1);
        compiler.m_nview = view;
        compiler.m_modifiedHeight = new bool[n];
        compiler.m_levelDelta = new float[n];
        compiler.m_smoothDelta = new float[n];
        compiler.m_modifiedPaint = new bool[n];
        compiler.m_paintMask = new Color[n];
        compiler.m_initialized = true;
        compilers[ZoneSystem.GetZone(map.transform.position)] = compiler;
        return compiler;
    }
}

/// <summary>An older kind of terrain edit: an object that levels or smooths the ground around it.</summary>
public class TerrainModifier : MonoBehaviour
{
    public static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_level = true;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    private void Awake() { if (!ZNetView.m_forceDisableInit) s_instances.Add(this); }
    private void OnDestroy() => s_instances.Remove(this);

    public float GetRadius()
    {
        float radius = 0;
        if (m_level && m_levelRadius > radius) radius = m_levelRadius;
        if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
        return radius;
    }
}

/// <summary>Grass and small plants; resetting an area makes them grow back there.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem? instance;
    public readonly List<(Vector3 center, float radius)> m_resets = new List<(Vector3, float)>();
    public void ResetGrass(Vector3 center, float radius) => m_resets.Add((center, radius));
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan? instance;
    public long m_dayLengthSec = 1800;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
