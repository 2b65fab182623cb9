/*
 * Turns a creature into an XP reward and a saving-throw bonus. KillXp asks CrOf for the creature's
 * challenge rating. CrOf looks the prefab name up in the shared CrData.Table through Get and, when
 * that misses and the health fallback is enabled, estimates a rating from health. The rating then
 * goes through the interpolated CR-to-XP curve in CrData.XpFor and is scaled by star level and
 * config. A rating of -1 means unrated and yields zero XP, and Register writes into the same
 * static table, so later lookups see its entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Rules
{
    public static class ChallengeRatings
    {
        /// <summary>
        /// Adds or overwrites a rating in the shared table; the table compares keys ignoring case,
        /// so registering "troll" replaces "Troll". Empty names are ignored.
        /// </summary>
        public static void Register(string prefabName, float cr)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            CrData.Table[prefabName] = cr;
        }

        public static float Get(string prefabName)
        {
            // Returns -1 for an empty or unknown name instead of throwing; callers treat any
            // negative value as unrated.
            if (string.IsNullOrEmpty(prefabName)) return -1f;
            float cr;
            return CrData.Table.TryGetValue(prefabName, out cr) ? cr : -1f;
        }

        public static int XpFor(float cr) { return CrData.XpFor(cr); }

        /// <summary>
        /// Save bonus grows with biome tier, star level and boss status, and is never negative.
        /// Example: a level 3 creature in a biome of tier 2 gets 2 + 2 = 4, plus the boss bonus if
        /// it is a boss.
        /// </summary>
        public static int SaveBonus(Character c)
        {
            if (c == null) return 0;
            int biomeTier = 0;
            // Any exception from the biome lookup is swallowed and the biome tier stays 0, so a
            // failure only lowers the bonus.
            try { biomeTier = Core.Progression.BiomeIndex(Heightmap.FindBiome(c.transform.position)); } catch { }
            // Level 1 creatures add nothing here; each level above 1 adds one.
            int levelTier = Mathf.Max(0, c.GetLevel() - 1);
            int bossBonus = c.IsBoss() ? CoreConfigBossBonus() : 0;
            return Mathf.Max(0, biomeTier + levelTier + bossBonus);
        }

        private static int CoreConfigBossBonus()
        {
            // Falls back to 4 when the config entry is not bound.
            return Core.CoreConfig.BossSaveBonus == null ? 4 : Core.CoreConfig.BossSaveBonus.Value;
        }

        /// <summary>
        /// The table wins over the health estimate; a registered rating of 0 is still a real
        /// rating, because only negative values mean missing.
        /// </summary>
        public static float CrOf(Character c)
        {
            if (c == null) return -1f;
            string pn = Utils.GetPrefabName(c.gameObject);
            float cr = Get(pn);
            if (cr >= 0f) return cr;
            // The estimate uses the creature's m_health and boss flag; with the config entry
            // unbound or switched off the creature stays unrated.
            if (Core.CoreConfig.FallbackXpFromHealth != null && Core.CoreConfig.FallbackXpFromHealth.Value)
                return CrData.EstimateFromHealth(c.m_health, c.IsBoss());
            return -1f;
        }

        /// <summary>
        /// XP is the curve value times (1 + XpStarBonus per level above 1) times XpScale, rounded.
        /// Example: CR 1 gives 100; at level 3 with XpStarBonus 0.5 and XpScale 1 that is 100 × 2 ×
        /// 1 = 200.
        /// </summary>
        public static int KillXp(Character c)
        {
            float cr = CrOf(c);
            // A null character also exits here, because CrOf returns -1 for null before GetLevel
            // is reached.
            if (cr < 0f) return 0;
            int bonus = Mathf.Max(0, c.GetLevel() - 1);
            return (int)System.Math.Round(XpFor(cr) * (1.0 + Core.CoreConfig.XpStarBonus.Value * bonus) * Core.CoreConfig.XpScale.Value);
        }
    }

    /// <summary>
    /// Static rating data: the CR-to-XP curve, the prefab rating table, a health-based estimate and
    /// a set of prefab names marked as granting no XP.
    /// </summary>
    public static class CrData
    {
        // D&D 5e CR -> XP reward (the canonical encounter XP budget values).
        public static readonly KeyValuePair<float, int>[] XpByCr = new KeyValuePair<float, int>[]
        {
            new KeyValuePair<float,int>(0f, 5), new KeyValuePair<float,int>(0.125f, 13),
            new KeyValuePair<float,int>(0.25f, 25), new KeyValuePair<float,int>(0.5f, 50),
            new KeyValuePair<float,int>(1f, 100), new KeyValuePair<float,int>(2f, 225),
            new KeyValuePair<float,int>(3f, 350),
            new KeyValuePair<float,int>(4f, 550), new KeyValuePair<float,int>(5f, 900),
            new KeyValuePair<float,int>(6f, 1150), new KeyValuePair<float,int>(7f, 1450),
            new KeyValuePair<float,int>(8f, 1950), new KeyValuePair<float,int>(9f, 2500),
            new KeyValuePair<float,int>(10f, 2950), new KeyValuePair<float,int>(11f, 3600),
            new KeyValuePair<float,int>(12f, 4200), new KeyValuePair<float,int>(13f, 5000),
            new KeyValuePair<float,int>(14f, 5750), new KeyValuePair<float,int>(15f, 6500),
            new KeyValuePair<float,int>(16f, 7500), new KeyValuePair<float,int>(17f, 9000),
            new KeyValuePair<float,int>(18f, 10000), new KeyValuePair<float,int>(19f, 11000),
            new KeyValuePair<float,int>(20f, 12500), new KeyValuePair<float,int>(21f, 16500),
            new KeyValuePair<float,int>(22f, 20500), new KeyValuePair<float,int>(23f, 25000),
            new KeyValuePair<float,int>(24f, 31000), new KeyValuePair<float,int>(25f, 37500),
            new KeyValuePair<float,int>(30f, 77500),
        };

        /// <summary>
        /// Maps a rating onto the XpByCr curve, whose keys must stay in ascending order for this
        /// scan to work.
        /// </summary>
        public static int XpFor(float cr)
        {
            if (cr < 0f) return 0;
            var arr = XpByCr;
            // Ratings at or beyond the last key (30) get its value; nothing is extrapolated.
            if (cr >= arr[arr.Length - 1].Key) return arr[arr.Length - 1].Value;
            for (int i = 0; i < arr.Length - 1; i++)
            {
                // Keys matched within 0.0005 return the table value directly, so float noise on
                // ratings such as 0.125 does not trigger interpolation.
                if (System.Math.Abs(cr - arr[i].Key) < 0.0005f) return arr[i].Value;
                if (cr > arr[i].Key && cr < arr[i + 1].Key)
                {
                    // Between two keys XP is interpolated linearly. Example: CR 0.75 lies halfway
                    // between 0.5 (50) and 1 (100), so t = 0.5 and the result is 75; CR 27.5 gives
                    // 37500 + 0.5 × 40000 = 57500.
                    float t = (cr - arr[i].Key) / (arr[i + 1].Key - arr[i].Key);
                    return (int)System.Math.Round(arr[i].Value + t * (arr[i + 1].Value - arr[i].Value));
                }
            }
            return arr[arr.Length - 1].Value;
        }

        // Coarse CR estimate from base health for creatures without an entry.
        public static float EstimateFromHealth(float baseHealth, bool boss)
        {
            float cr;
            // Bands are checked in ascending order with inclusive upper bounds, so 30 health gives
            // 0.125 while 31 gives 0.25; anything above 6000 gives 15.
            if (baseHealth <= 12f) cr = 0f;
            else if (baseHealth <= 30f) cr = 0.125f;
            else if (baseHealth <= 60f) cr = 0.25f;
            else if (baseHealth <= 100f) cr = 0.5f;
            else if (baseHealth <= 160f) cr = 1f;
            else if (baseHealth <= 300f) cr = 2f;
            else if (baseHealth <= 450f) cr = 3f;
            else if (baseHealth <= 650f) cr = 5f;
            else if (baseHealth <= 900f) cr = 6f;
            else if (baseHealth <= 1300f) cr = 8f;
            else if (baseHealth <= 2000f) cr = 10f;
            else if (baseHealth <= 3000f) cr = 11f;
            else if (baseHealth <= 6000f) cr = 13f;
            else cr = 15f;
            // Bosses are never estimated below CR 3; a boss with 50 health gets 3 instead of 0.25.
            if (boss && cr < 3f) cr = 3f;
            return cr;
        }

        // Challenge Rating by Valheim creature prefab name (Valheim-balanced, not literal D&D).
        public static readonly Dictionary<string, float> Table = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
        {
            // Meadows
            {"Hare",0f},{"Hen",0f},{"Chicken",0f},{"Deer",0f},{"Deer_White",0.125f},
            {"Boar",0.125f},{"Boar_piggy",0f},{"Neck",0.125f},{"Greyling",0.125f},
            {"Skeleton_Meadows",0.25f},{"Skeleton_Meadows_noarcher",0.25f},
            {"Eikthyr",3f},{"Aspect_Eikthyr",3f},
            // Black Forest
            {"Greydwarf",0.25f},{"Greydwarf_Shaman",1f},{"Greydwarf_Elite",2f},
            {"Skeleton",0.25f},{"Skeleton_NoArcher",0.25f},{"Skeleton_aspect",0.25f},
            {"Ghost",1f},{"Ghost_sleeping",1f},{"Ghost_old",2f},{"Ghost_Void",4f},
            {"Troll",5f},{"Troll_sleeping",5f},{"Troll_Summoned",5f},{"Bjorn",3f},
            {"Bjorn_sleeping",3f},{"gd_king",6f},{"Aspect_Elder",6f},
            // Swamp
            {"Draugr",1f},{"Draugr_sleeping",1f},{"Draugr_Ranged",1f},{"Draugr_Ranged_sleeping",1f},
            {"Draugr_Elite",3f},{"Draugr_Elite_sleeping",3f},{"Blob",0.5f},{"BlobAspect",0.5f},
            {"BlobElite",2f},{"Leech",0.5f},{"Leech_cave",0.5f},{"Wraith",5f},{"Surtling",1f},
            {"Abomination",6f},{"Skeleton_Poison",2f},{"Skeleton_Swamps",1f},
            {"Skeleton_Swamps_noarcher",1f},{"Bat_Swamp",0f},{"Writhan",4f},{"Tendril",0f},
            {"Tendril_back",0f},{"TentaRoot",0.5f},{"Aspect_TentaRoot",0.5f},{"TentaRoot_wild",0.5f},
            {"Bonemass",9f},{"Aspect_Bonemass",9f},
            // Mountains and Plains
            {"Wolf",1f},{"Wolf_cub",0.125f},{"Ulv",0.5f},{"Bat",0f},{"Hatchling",2f},
            {"StoneGolem",5f},{"Fenring",3f},{"Fenring_Cultist",4f},{"Skeleton_Mountains",1f},
            {"Skeleton_Mountains_noarcher",1f},{"Dragon",12f},{"Aspect_Moder",12f},{"Goblin",2f},
            {"GoblinArcher",2f},{"GoblinShaman",3f},{"GoblinBrute",5f},{"Goblin_Gem",4f},
            {"Deathsquito",2f},{"Lox",6f},{"Lox_Calf",1f},{"Unbjorn",6f},{"BlobTar",3f},
            {"GoblinKing",14f},{"Aspect_Yagluth",14f},
            // Mistlands and Ashlands
            {"Seeker",7f},{"SeekerBrood",1f},{"SeekerBrute",9f},{"Tick",3f},{"Gjall",8f},
            {"Mistile",1f},{"Dverger",6f},{"DvergerTest",6f},{"DvergerMage",7f},{"DvergerMageFire",7f},
            {"DvergerMageIce",7f},{"DvergerMageSupport",7f},{"SeekerQueen",16f},
            {"Aspect_SeekerQueen",16f},{"Hive",10f},{"TheHive",8f},{"Charred_Melee",7f},
            {"Charred_Archer",6f},{"Charred_Mage",8f},{"Charred_Twitcher",5f},
            {"Charred_Twitcher_Summoned",2f},{"Charred_Melee_Dyrnwyn",10f},
            {"Charred_Melee_Fader",2f},{"Charred_Archer_Fader",2f},
            {"FallenValkyrie",12f},{"Morgen",12f},{"Morgen_NonSleeping",12f},{"Volture",6f},
            {"BlobLava",6f},{"Asksvin",7f},{"Asksvin_hatchling",3f},{"BonemawSerpent",10f},
            {"DvergerAshlands",8f},{"FallenWarrior",8f},{"Fader",19f},{"Aspect_Fader",19f},
            {"Frysling",3f},{"FrostWisp",4f},{"Seal",3f},{"Seal_Pup",0f},{"Moose",6f},
            {"Moose_calf",1f},{"Skeleton_DeepNorth",3f},{"GoblinDeepNorth",4f},{"DvergerDeepNorth",9f},
            {"Greydwarf_Frozen",2f},{"Greydwarf_Shaman_Frozen",3f},{"BlobFrost",3f},
            {"TrollFrost",10f},{"JotunWarrior",12f},{"JotunWarriorDualWield",12f},
            {"JotunWitch",11f},{"ShadowPerson",8f},{"Elaking",8f},{"ElakingLantern",6f},
            {"ElakingMole",10f},{"Barka",11f},{"BlobMork",5f},{"BlobMorkMini",2f},
            {"FrozenKing",16f},{"FrozenKing_p2",17f},{"FrozenKing_p3",21f},
            // Sea serpent and Hildir expedition enemies.
            {"Serpent",5f},{"Skeleton_Hildir",6f},{"Skeleton_Hildir_nochest",4f},
            {"Fenring_Cultist_Hildir",8f},{"Fenring_Cultist_Hildir_nochest",6f},
            {"GoblinBruteBros",9f},{"GoblinBruteBros_nochest",7f},
            {"GoblinBrute_Hildir",5f},{"GoblinShaman_Hildir",5f},{"GoblinShaman_Hildir_nochest",3f},
            {"BogWitchKvastur",3f},
        };

        // Player-raised/utility spawns that grant no XP.
        public static readonly HashSet<string> NoXp = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "TrainingDummy", "piece_TrainingDummy", "Player",
            "Wolf_spiritcaller", "Boar_spiritcaller", "Bjorn_spiritcaller", "Moose_spiritcaller",
            "Skeleton_Friendly", "staff_greenroots_tentaroot",
        };
    }
}
