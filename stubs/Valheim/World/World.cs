// Stand-in for the game's world classes (ZoneSystem, Heightmap, WorldGenerator, Pathfinding, SpawnSystem, Floating, terrain ops) (Valheim), not the real ones: flat ground at 0, water far below.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType { Water, Tar, All = 10 }

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = -100f;
    public int m_activeArea = 2;

    private void Awake()
    {
        instance = this;
        WorldGenerator.instance = new WorldGenerator();
        gameObject.AddComponent<Heightmap>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public float GetGroundHeight(Vector3 p) => 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = 0f;
        return true;
    }

    // The zones of the active area around the reference position are the loaded ones.
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zone) =>
        ZNet.instance != null && ZNetScene.InActiveArea(GetZonePos(zone), ZNet.instance.GetReferencePosition());
}

// One flat heightmap covers the whole world.
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private TerrainComp m_terrainCompiler;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>
    /// Ignores the point and always returns the first registered heightmap, unlike the game, which
    /// returns the heightmap that covers the point.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) => heightmaps.AddRange(s_heightmaps);

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler == null) m_terrainCompiler = gameObject.AddComponent<TerrainComp>();
        return m_terrainCompiler;
    }
}

// Terrain edits are not kept: the ground stays flat.
public partial class TerrainComp : MonoBehaviour
{
    private bool m_initialized;
    private ZNetView m_nview;

    private void Initialize()
    {
        m_initialized = true;
        m_nview = GetComponent<ZNetView>();
    }

    private void CheckLoad() { }
}

public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public partial class Settings
    {
        public bool m_level, m_raise, m_smooth, m_square, m_paintCleared = true;
        public float m_levelOffset, m_levelRadius = 2f, m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;

    public float GetHeight(float wx, float wy) => 0f;
}

// Straight-line paths over the flat ground.
public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize = 2 }

    public static Pathfinding instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always succeeds with just the two end points, for any agent type, while the game searches
    /// its navmesh and can report no path.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
}

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public partial class RandEventSystem : MonoBehaviour
{
    /// <summary>
    /// Always false here, whereas the game reports whether a random event is running.
    /// </summary>
    public static bool HaveActiveEvent() => false;
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// Spawns creatures of its lists around the local player: every few seconds each entry may place one
// when its interval has passed, the chance roll succeeds, the biome fits and fewer than its maximum are near.
public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public bool m_inForest = true, m_outsideForest = true;
    }

    private const float UpdateInterval = 4f;
    private const float SpawnRingMin = 40f, SpawnRingMax = 80f;

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    private readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    private float m_nextUpdate;

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + UpdateInterval;
        if (Player.m_localPlayer == null) return;
        transform.position = ZoneSystem.GetZonePos(ZoneSystem.GetZone(Player.m_localPlayer.transform.position));
        UpdateSpawnList(SpawnList(), ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now, false);
    }

    public List<SpawnData> SpawnList()
    {
        var all = new List<SpawnData>();
        foreach (SpawnSystemList list in m_spawnLists)
            if (list != null) all.AddRange(list.m_spawners);
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        foreach (SpawnData spawn in spawners)
        {
            // Of the time and place conditions only m_spawnAtDay is read, and it blocks the entry
            // at every hour. Global keys, environments, night and forest flags are ignored, all of
            // which the game checks.
            if (!spawn.m_enabled || spawn.m_prefab == null || !spawn.m_spawnAtDay) continue;
            if (m_lastSpawn.TryGetValue(spawn, out DateTime last) && (currentTime - last).TotalSeconds < spawn.m_spawnInterval) continue;
            m_lastSpawn[spawn] = currentTime;
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) continue;
            if (CountNear(spawn.m_prefab.name, transform.position, SpawnRingMax * 2f) >= spawn.m_maxSpawned) continue;
            SpawnOne(spawn, eventSpawners);
        }
    }

    public void SpawnOne(SpawnData spawn, bool eventSpawners)
    {
        if (FindBaseSpawnPoint(spawn, out Vector3 spawnPoint)) Spawn(spawn, spawnPoint, eventSpawners);
    }

    public bool FindBaseSpawnPoint(SpawnData spawn, out Vector3 spawnCenter)
    {
        Vector3 around = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : transform.position;
        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        spawnCenter = around + dir * UnityEngine.Random.Range(SpawnRingMin, SpawnRingMax);
        if (BiomeFits(spawn, spawnCenter)) return IsSpawnPointGood(spawn, ref spawnCenter);
        return false;
    }

    private static bool BiomeFits(SpawnData spawn, Vector3 point) =>
        WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(point) & spawn.m_biome) != 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (ZoneSystem.instance == null) return false;
        spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        return spawnPoint.y > ZoneSystem.instance.m_waterLevel && !EffectArea.IsPointInsideArea(spawnPoint, EffectArea.Type.PlayerBase, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
    }

    private static int CountNear(string prefabName, Vector3 center, float radius)
    {
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefabName && Vector3.Distance(c.transform.position, center) <= radius) n++;
        return n;
    }
}
