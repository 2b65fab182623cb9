// Stand-in for the game's natural spawning: SpawnSystemList (a list of spawn data) and SpawnSystem, which every four
// seconds, on the server, goes through its lists for each player: a spawn data whose interval has passed, that is
// enabled, whose biome is the player's, whose time (day or night) is now and whose chance comes up, and that has fewer
// than its maximum alive near the player, spawns a group (its group size, within its group radius) 40-80 m from the
// player on the ground, at a level from its minimum to its maximum. A SpawnSystem takes every spawn list loaded when it
// wakes (the game's own and those that mods add).
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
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
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;

        public SpawnData Clone()
        {
            return (SpawnData)MemberwiseClone();
        }
    }

    public const float SpawnRadiusMin = 40f;
    public const float SpawnRadiusMax = 80f;
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelUpChance = 10f;

    private readonly Dictionary<SpawnData, double> _lastSpawn = new Dictionary<SpawnData, double>();
    private float _timer;

    public void Awake()
    {
        m_instances.Add(this);
        foreach (SpawnSystemList list in FindObjectsByType<SpawnSystemList>(FindObjectsSortMode.None))
        {
            if (!m_spawnLists.Contains(list)) m_spawnLists.Add(list);
        }
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void Update()
    {
        _timer += Time.deltaTime;
        if (_timer < 4f) return;
        _timer = 0f;
        UpdateSpawning();
    }

    public void UpdateSpawning()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        double now = ZNet.instance.GetTimeSeconds();
        foreach (Player player in Player.GetAllPlayers().ToArray())
        {
            if (player == null || player.IsDead()) continue;
            foreach (SpawnSystemList list in m_spawnLists)
            {
                if (list == null) continue;
                foreach (SpawnData critter in list.m_spawners) UpdateSpawnData(critter, player.transform.position, now);
            }
        }
    }

    private void UpdateSpawnData(SpawnData critter, Vector3 center, double now)
    {
        if (!critter.m_enabled || critter.m_prefab == null) return;
        if (_lastSpawn.TryGetValue(critter, out double last) && now - last < critter.m_spawnInterval) return;
        _lastSpawn[critter] = now;
        if (UnityEngine.Random.Range(0f, 100f) > critter.m_spawnChance) return;
        if ((Heightmap.FindBiome(center) & critter.m_biome) == 0) return;
        bool day = EnvMan.instance == null || EnvMan.instance.IsDay();
        if (day ? !critter.m_spawnAtDay : !critter.m_spawnAtNight) return;
        if (CountInstances(critter.m_prefab, center, SpawnRadiusMax) >= critter.m_maxSpawned) return;
        if (!FindSpawnPoint(critter, center, out Vector3 point)) return;
        int count = UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1);
        for (int i = 0; i < count; i++)
        {
            Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * critter.m_groupRadius;
            Vector3 at = point + new Vector3(offset.x, 0f, offset.y);
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            Spawn(critter, at, false);
        }
    }

    /// <summary>A point on the ground 40-80 m from the center, in the critter's altitude and biome, and farther than
    /// its spawn distance from any of its kind.</summary>
    private static bool FindSpawnPoint(SpawnData critter, Vector3 center, out Vector3 point)
    {
        for (int i = 0; i < 10; i++)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            float distance = UnityEngine.Random.Range(SpawnRadiusMin, SpawnRadiusMax);
            point = center + new Vector3(dir.x, 0f, dir.y) * distance;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : center.y;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f;
            point.y = ground;
            if (ground - water < critter.m_minAltitude || ground - water > critter.m_maxAltitude) continue;
            if ((Heightmap.FindBiome(point) & critter.m_biome) == 0) continue;
            if (CountInstances(critter.m_prefab, point, critter.m_spawnDistance) > 0) continue;
            return true;
        }
        point = Vector3.zero;
        return false;
    }

    private static int CountInstances(GameObject prefab, Vector3 center, float range)
    {
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab.name
                && Vector3.Distance(c.transform.position, center) <= range) count++;
        }
        return count;
    }

    /// <summary>Places one creature of the spawn data at the point, at its level.</summary>
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = go.GetComponent<Character>();
        if (character == null) return;
        int level = critter.m_minLevel;
        while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelUpChance) level++;
        if (level > 1) character.SetLevel(level);
    }
}
