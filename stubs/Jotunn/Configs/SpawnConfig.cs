// Stand-in for Jotunn's SpawnConfig: one natural spawn rule of a custom creature, turned into the game's
// SpawnSystem.SpawnData.
namespace Jotunn.Configs
{
    public class SpawnConfig
    {
        public string Name { get; set; }
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public int MaxSpawned { get; set; } = 1;
        public float SpawnInterval { get; set; } = 4f;
        public float SpawnChance { get; set; } = 100f;
        public float SpawnDistance { get; set; } = 10f;
        public int MinGroupSize { get; set; } = 1;
        public int MaxGroupSize { get; set; } = 1;
        public float GroupRadius { get; set; } = 3f;
        public bool SpawnAtDay { get; set; } = true;
        public bool SpawnAtNight { get; set; } = true;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MaxTilt { get; set; } = 35f;
        public bool SpawnInForest { get; set; } = true;
        public bool SpawnOutsideForest { get; set; } = true;
        public int MinLevel { get; set; } = 1;
        public int MaxLevel { get; set; } = 1;

        /// <summary>
        /// The stub's spawn data takes only the fields listed here. Jotunn's GetSpawnData also sets
        /// other fields, such as the required global key and the required environments.
        /// </summary>
        public SpawnSystem.SpawnData GetSpawnData()
        {
            return new SpawnSystem.SpawnData
            {
                m_name = Name,
                m_biome = Biome,
                m_biomeArea = BiomeArea,
                m_maxSpawned = MaxSpawned,
                m_spawnInterval = SpawnInterval,
                m_spawnChance = SpawnChance,
                m_spawnDistance = SpawnDistance,
                m_groupSizeMin = MinGroupSize,
                m_groupSizeMax = MaxGroupSize,
                m_groupRadius = GroupRadius,
                m_spawnAtDay = SpawnAtDay,
                m_spawnAtNight = SpawnAtNight,
                m_minAltitude = MinAltitude,
                m_maxAltitude = MaxAltitude,
                m_maxTilt = MaxTilt,
                m_inForest = SpawnInForest,
                m_outsideForest = SpawnOutsideForest,
                m_minLevel = MinLevel,
                m_maxLevel = MaxLevel
            };
        }
    }
}
