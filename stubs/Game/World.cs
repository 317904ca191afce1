// Stand-in for the game's world: a flat heightmap with biome bands and cultivated patches, wards, no-build
// locations, shield generators and the world's global keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }

    static readonly List<Heightmap> All = [];
    public float m_width = 1000f;
    /// <summary>Biomes in bands along x: each from its start to the next one's.</summary>
    public List<(float FromX, Biome Biome)> m_bands = [];
    readonly List<(Vector3 Min, Vector3 Max)> _cultivated = [];

    void Awake() => All.Add(this);
    void OnDestroy() => All.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => All.FirstOrDefault(h => h.IsPointInside(point));

    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.GetBiome(point) ?? Biome.None;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        var half = m_width / 2f - radius;
        var at = transform.position;
        return Math.Abs(point.x - at.x) <= half && Math.Abs(point.z - at.z) <= half;
    }

    /// <summary>
    /// The game samples the terrain under the point; this stub always gives the heightmap object's
    /// own y, so every heightmap is flat.
    /// </summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = transform.position.y;
        return IsPointInside(point);
    }

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored here, while the game's version takes them into
    /// account; the biome comes only from x and the bands, and a point left of every band gives
    /// None.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        m_bands.LastOrDefault(b => point.x >= b.FromX).Biome;

    public bool IsCultivated(Vector3 point) =>
        _cultivated.Any(c => point.x >= c.Min.x && point.x <= c.Max.x && point.z >= c.Min.z && point.z <= c.Max.z);

    /// <summary>The ground between two corners becomes cultivated, as the cultivator's hoe does.</summary>
    public void Cultivate(Vector3 a, Vector3 b) =>
        _cultivated.Add((new Vector3(Math.Min(a.x, b.x), 0, Math.Min(a.z, b.z)), new Vector3(Math.Max(a.x, b.x), 0, Math.Max(a.z, b.z))));
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = [];
    public float m_radius = 10f;
    Piece _piece;
    ZNetView _nview;

    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        if (_nview != null && _nview.IsValid()) m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => _nview != null && _nview.IsValid();

    /// <summary>Its maker has access; nobody is permitted here besides.</summary>
    public bool HaveLocalAccess() => Player.m_localPlayer != null && _piece != null && _piece.GetCreator() == Player.m_localPlayer.GetPlayerID();

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may build or take at the point: no enabled ward of another covers it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess());
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = [];
    public bool m_noBuild = true;
    public float m_exteriorRadius = 10f;

    void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() != false) s_allLocations.Add(this);
    }

    void OnDestroy() => s_allLocations.Remove(this);

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false) =>
        Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
}

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = [];
    public float m_radius = 10f;

    void Awake()
    {
        if (GetComponent<ZNetView>()?.IsValid() != false) m_instances.Add(this);
    }

    void OnDestroy() => m_instances.Remove(this);

    public static bool IsInsideShield(Vector3 point) => m_instances.Any(s => Vector3.Distance(s.transform.position, point) < s.m_radius);
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = [];
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}
