/*
 * Holds one spawn rule for a creature with defaults for every field, converts it into a Jotunn
 * SpawnConfig and formats it as a short readable line.
 */
using Jotunn.Configs;

namespace FennoTia.Bestiary
{
    internal sealed class SpawnRule
    {
        public string Tag = "";
        public Heightmap.Biome Biome = Heightmap.Biome.BlackForest;
        public int Max = 1;
        public float Interval = 1500f;
        public float Chance = 10f;
        public float Distance = 40f;
        public int GroupMin = 1;
        public int GroupMax = 1;
        public float GroupRadius = 4f;
        public bool Day = true;
        public bool Night = true;
        public float MinAltitude = 1f;
        public float MaxAltitude = 1000f;
        public float MaxTilt = 35f;
        public bool InForest = true;
        public bool OutsideForest = true;

        /// <summary>
        /// Copies the fields one to one, but fixes BiomeArea to Everything and the level to 1; the
        /// name joins the prefab and Tag with an underscore.
        /// </summary>
        public SpawnConfig ToConfig(string prefabName)
        {
            return new SpawnConfig
            {
                Name = prefabName + "_" + Tag,
                Biome = Biome,
                BiomeArea = Heightmap.BiomeArea.Everything,
                MaxSpawned = Max,
                SpawnInterval = Interval,
                SpawnChance = Chance,
                SpawnDistance = Distance,
                MinGroupSize = GroupMin,
                MaxGroupSize = GroupMax,
                GroupRadius = GroupRadius,
                SpawnAtDay = Day,
                SpawnAtNight = Night,
                MinAltitude = MinAltitude,
                MaxAltitude = MaxAltitude,
                MaxTilt = MaxTilt,
                SpawnInForest = InForest,
                SpawnOutsideForest = OutsideForest,
                MinLevel = 1,
                MaxLevel = 1
            };
        }

        /// <summary>
        /// With Max 2, Interval 1500, Chance 10, group 2-3, day only and forest only, this gives
        /// "BlackForest max 2, every 1500s @ 10%, group 2-3, day, forest only", formatted with the
        /// invariant culture.
        /// </summary>
        public string Describe()
        {
            string time = Day && Night ? "day+night" : Day ? "day" : "night";
            string forest = InForest && OutsideForest ? "" : InForest ? ", forest only" : ", outside forest only";
            string group = GroupMax > 1 ? string.Format(", group {0}-{1}", GroupMin, GroupMax) : "";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} max {1}, every {2:0}s @ {3:0.#}%{4}, {5}{6}",
                Biome, Max, Interval, Chance, group, time, forest);
        }
    }
}
