// Plain stand-in for the game's networking, world and spawning, written from this project's
// calls. The world is single player: the local game is the server.
// This file: the world (zones, biomes, heights, locations, dungeons, areas), environment and
// day-night, spawning, Utils and the string hash. Networking is in WorldNet.cs, the session and
// console in WorldSession.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit hash of the text (FNV-1a over its UTF-16 chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>Side of a zone in metres.</summary>
    public const float c_ZoneSize = 64f;

    /// <summary>Below the flat ground at y = 0, so all the land is dry.</summary>
    public float m_waterLevel = -10f;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public GameObject m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // ---- global keys (stored lower case, as the game compares them) ----
    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    // ---- zones: 64 m squares centred on multiples of 64 ----
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    // ---- heights: the ground is flat at the generator's height ----
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>Ground plus whatever stands on it; nothing stands on the flat ground here.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>The flat ground has no lava.</summary>
    public bool IsLava(Vector3 p, bool defaultIfNoHeightmap = false) => false;

    // ---- locations ----
    /// <summary>Records a location instance at its zone (one per zone, as the game keeps them).</summary>
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated) =>
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Width of each biome ring around the origin.</summary>
    public float m_ringWidth = 1000f;
    readonly int m_seed;

    /// <summary>From the origin outwards, one ring each; the last one runs on.</summary>
    public static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    public WorldGenerator(int seed) => m_seed = seed;

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        int ring = Mathf.Clamp((int)(d / m_ringWidth), 0, Rings.Length - 1);
        return Rings[ring];
    }

    /// <summary>The ground is flat at y = 0.</summary>
    public float GetHeight(float wx, float wy) => 0f;
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

/// <summary>Day and night follow the game time of ZNet.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    /// <summary>0 at midnight, 0.25 at dawn, 0.5 at noon, 0.75 at dusk.</summary>
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    /// <summary>Moves ZNet time forward to the next moment with this day fraction (today, or tomorrow when
    /// it has passed).</summary>
    public void SetDayFraction(float fraction)
    {
        if (ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        double target = GetDay(now) * (double)m_dayLengthSec + Mathf.Repeat(fraction, 1f) * m_dayLengthSec;
        if (target < now) target += m_dayLengthSec;
        ZNet.instance.SetNetTime(target);
    }
}

/// <summary>Rolls a creature's level: from the minimum, each further level with the given chance in percent.</summary>
internal static class SpawnLevel
{
    public static int Roll(int minLevel, int maxLevel, float levelUpChance)
    {
        int level = Mathf.Max(1, minLevel);
        while (level < maxLevel && UnityEngine.Random.Range(0f, 100f) < levelUpChance) level++;
        return level;
    }

    public static void Apply(GameObject go, int level)
    {
        Character c = go != null ? go.GetComponent<Character>() : null;
        if (c != null && level > 1) c.SetLevel(level);
    }

    /// <summary>Loaded networked objects of the prefab within the range of the point.</summary>
    public static int CountInstances(int prefabHash, Vector3 point, float range)
    {
        if (ZNetScene.instance == null) return 0;
        int n = 0;
        foreach (var kv in ZNetScene.instance.m_instances)
            if (kv.Value != null && kv.Key.GetPrefab() == prefabHash && Vector3.Distance(kv.Value.transform.position, point) <= range) n++;
        return n;
    }

    public static Vector3 OnGround(Vector3 p)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h)) p.y = h;
        return p;
    }
}

/// <summary>The world's ambient spawning around the local player.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpChance = 10f;
        public bool m_huntPlayer;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_spawnRadiusMin = 40f;
    public float m_spawnRadiusMax = 80f;
    /// <summary>Instances of a prefab within this range of the player count against its m_maxSpawned.</summary>
    public float m_countRange = 100f;
    public float m_updateInterval = 4f;
    public readonly Dictionary<SpawnData, DateTime> m_lastSpawn = new Dictionary<SpawnData, DateTime>();
    float m_nextUpdate;

    public void Update()
    {
        if (ZNet.instance == null || Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + m_updateInterval;
        UpdateSpawnList(m_spawners, ZNet.instance.GetTime(), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        // Spawning happens around the player.
        if (Player.m_localPlayer == null) return;
        Vector3 center = Player.m_localPlayer.transform.position;
        Heightmap.Biome biome = Heightmap.FindBiome(center);
        foreach (SpawnData critter in spawners)
        {
            if (critter == null || !critter.m_enabled || critter.m_prefab == null || (critter.m_biome & biome) == 0) continue;
            if (!string.IsNullOrEmpty(critter.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(critter.m_requiredGlobalKey))) continue;
            if (EnvMan.IsNight() ? !critter.m_spawnAtNight : !critter.m_spawnAtDay) continue;
            if (m_lastSpawn.TryGetValue(critter, out DateTime last) && (currentTime - last).TotalSeconds < critter.m_spawnInterval) continue;
            m_lastSpawn[critter] = currentTime;
            if (UnityEngine.Random.Range(0f, 100f) >= critter.m_spawnChance) continue;
            int have = SpawnLevel.CountInstances(Utils.GetPrefabName(critter.m_prefab).GetStableHashCode(), center, m_countRange);
            if (have >= critter.m_maxSpawned) continue;

            float min = critter.m_spawnRadiusMin > 0f ? critter.m_spawnRadiusMin : m_spawnRadiusMin;
            float max = critter.m_spawnRadiusMax > 0f ? critter.m_spawnRadiusMax : m_spawnRadiusMax;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(min, max);
            int group = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
            for (int i = 0; i < group; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * critter.m_groupRadius;
                Spawn(critter, SpawnLevel.OnGround(point + new Vector3(off.x, 0f, off.y)), eventSpawners);
            }
        }
    }

    /// <summary>Makes one creature of the entry at the point and rolls its level; hunters and event spawns hunt the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        SpawnLevel.Apply(go, SpawnLevel.Roll(critter.m_minLevel, critter.m_maxLevel, critter.m_levelUpChance));
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && (critter.m_huntPlayer || eventSpawner)) ai.SetHuntPlayer(true);
    }
}

/// <summary>A creature-driven spawner (a nest or a spawner stone): keeps spawning while a player is near.</summary>
public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public ZNetView m_nview;
    public float m_spawnTimer;

    public const float UpdateInterval = 2f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawn), UpdateInterval, UpdateInterval);
    }

    /// <summary>Every UpdateInterval: once the spawn interval has run with a player near, spawns one
    /// creature unless m_maxNear are within m_nearRadius or m_maxTotal within m_farRadius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawn()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        m_spawnTimer += UpdateInterval;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        GetInstances(out int near, out int total);
        if (near >= m_maxNear || total >= m_maxTotal) return;
        SpawnOne();
    }

    public void GetInstances(out int near, out int total)
    {
        near = 0;
        total = 0;
        if (ZNetScene.instance == null) return;
        var hashes = new HashSet<int>();
        foreach (SpawnData d in m_prefabs)
            if (d != null && d.m_prefab != null) hashes.Add(Utils.GetPrefabName(d.m_prefab).GetStableHashCode());
        foreach (var kv in ZNetScene.instance.m_instances)
        {
            if (kv.Value == null || !hashes.Contains(kv.Key.GetPrefab())) continue;
            float d = Vector3.Distance(kv.Value.transform.position, transform.position);
            if (d <= m_nearRadius) near++;
            if (d <= m_farRadius) total++;
        }
    }

    public SpawnData SelectWeightedPrefab()
    {
        float sum = 0f;
        foreach (SpawnData d in m_prefabs) if (d != null && d.m_prefab != null) sum += d.m_weight;
        if (sum <= 0f) return null;
        float pick = UnityEngine.Random.Range(0f, sum);
        SpawnData lastValid = null;
        foreach (SpawnData d in m_prefabs)
        {
            if (d == null || d.m_prefab == null) continue;
            lastValid = d;
            pick -= d.m_weight;
            if (pick <= 0f) return d;
        }
        return lastValid;
    }

    public bool SpawnOne()
    {
        SpawnData data = SelectWeightedPrefab();
        if (data == null) return false;
        Vector2 off = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 point = SpawnLevel.OnGround(transform.position + new Vector3(off.x, 0f, off.y));
        GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        SpawnLevel.Apply(go, SpawnLevel.Roll(data.m_minLevel, data.m_maxLevel, m_levelupChance));
        return true;
    }
}

/// <summary>A fixed spawn point (dungeons, camps): one creature, linked through the ZDO; a new one when
/// the last is gone and the respawn time has passed (a respawn time of 0 spawns once).</summary>
public class CreatureSpawner : MonoBehaviour
{
    public static List<CreatureSpawner> m_creatureSpawners = new List<CreatureSpawner>();

    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;
    public ZNetView m_nview;

    public const float UpdateInterval = 2f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_creatureSpawners.Add(this);
        InvokeRepeating(nameof(UpdateSpawner), UpdateInterval, UpdateInterval);
    }

    public void OnDestroy() => m_creatureSpawners.Remove(this);

    public void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        ZDOConnection link = zdo.GetConnection();
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
        if (link != null && link.m_type == ZDOExtraData.ConnectionType.Spawned)
        {
            if (SpawnedCreatureStillExists(link.m_target))
            {
                zdo.Set(ZDOVars.s_aliveTime, now.Ticks);
                return;
            }
            if (m_respawnTimeMinuts <= 0f) return;
            if ((now - new DateTime(zdo.GetLong(ZDOVars.s_aliveTime))).TotalMinutes < m_respawnTimeMinuts) return;
        }
        if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        if (EnvMan.IsNight() ? !m_spawnAtNight : !m_spawnAtDay) return;
        Spawn();
    }

    public bool SpawnedCreatureStillExists(ZDOID spawnID) =>
        ZDOMan.instance != null && ZDOMan.instance.GetZDO(spawnID) != null;

    /// <summary>Makes the creature here, links it to this spawner and returns its ZNetView.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView nview = go.GetComponent<ZNetView>();
        SpawnLevel.Apply(go, SpawnLevel.Roll(m_minLevel, m_maxLevel, m_levelupChance));
        if (m_nview != null && m_nview.IsValid() && nview != null && nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, nview.GetZDO().m_uid);
            zdo.Set(ZDOVars.s_aliveTime, (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now).Ticks);
        }
        return nview;
    }
}

/// <summary>The world's raids; single player runs one at a time.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public RandomEvent m_activeEvent;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool HaveActiveEvent() => instance != null && instance.m_activeEvent != null;}

[Serializable]
public class RandomEvent { }

/// <summary>Hides its object when it wakes, unless the roll of m_chanceToSpawn (percent) succeeds.</summary>
public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    public GameObject m_OffObject;

    public void Awake() => Randomize();

    public void Randomize()
    {
        bool spawn = UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn;
        if (m_OffObject != null) m_OffObject.SetActive(!spawn);
        if (!spawn) gameObject.SetActive(false);
    }
}

public class Room : MonoBehaviour
{
    public bool m_entrance;
    public bool m_endCap;
}

public class DungeonGenerator : MonoBehaviour { }

/// <summary>An area with effects (fire warmth, a player base...); m_radius stands for its trigger collider.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    public static readonly List<EffectArea> m_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 5f;

    public void OnEnable() => m_allAreas.Add(this);
    public void OnDisable() => m_allAreas.Remove(this);

    /// <summary>An active area of the type whose radius, widened by the given radius, holds the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in m_allAreas)
            if (a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius)
                return a;
        return null;
    }
}

/// <summary>A ward.</summary>
public class PrivateArea : MonoBehaviour { }

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    /// <summary>The name without "(Clone)" and without a trailing copy number like " (1)".</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        name = name.TrimEnd();
        if (name.EndsWith(")", StringComparison.Ordinal))
        {
            int open = name.LastIndexOf('(');
            if (open >= 0 && open < name.Length - 2 && int.TryParse(name.Substring(open + 1, name.Length - open - 2), out _))
                name = name.Substring(0, open).TrimEnd();
        }
        return name;
    }

    /// <summary>The first descendant (not the parent itself) of that name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null) return null;
        var pending = new List<Transform>(aParent.m_children);
        while (pending.Count > 0)
        {
            Transform t = pending[0];
            pending.RemoveAt(0);
            if (t.name == aName) return t;
            pending.InsertRange(searchType == IterativeSearchType.DepthFirst ? 0 : pending.Count, t.m_children);
        }
        return null;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;
}
