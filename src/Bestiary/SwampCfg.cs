/*
 * Declares the swamp-creature tuning entries and binds them in one pass, each through
 * TWConfig.Bind with a default, a description, an accepted range and the final true flag that
 * marks it as synced. Every entry goes into the section named by Cfg.Section. The fields are only
 * assigned in Bind, so it has to run once before anything reads a Value.
 */
using BepInEx.Configuration;
using FennoTia.Core;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Tuning of the swamp creatures and the cultist band, in the Bestiary section. The entries
    /// stay null until Bind has run, so nothing may read them earlier.
    /// </summary>
    internal static class SwampCfg
    {
        /// <summary>
        /// Counts extra cultists on top of the first; the range 0 to 8 allows groups of 1 to 9
        /// members.
        /// </summary>
        public static ConfigEntry<int> CultistGroupExtraMin;
        public static ConfigEntry<int> CultistGroupExtraMax;
        public static ConfigEntry<float> NecromancerGroupChance;
        public static ConfigEntry<float> ParalyzeChance;
        public static ConfigEntry<float> ParalyzeSeconds;
        public static ConfigEntry<float> ParalyzeImmunitySeconds;
        public static ConfigEntry<float> EngulfDamagePerSecond;
        public static ConfigEntry<float> EngulfSeconds;
        public static ConfigEntry<float> EngulfBreakFraction;
        public static ConfigEntry<float> LeechBleedPerSecond;
        public static ConfigEntry<float> LeechBleedSeconds;
        public static ConfigEntry<float> GrappleSeconds;
        public static ConfigEntry<float> LifeDrainFraction;
        public static ConfigEntry<float> WightRaiseInterval;
        public static ConfigEntry<int> WightRaiseMax;
        public static ConfigEntry<float> NecromancerRaiseInterval;
        public static ConfigEntry<int> NecromancerRaiseMax;
        public static ConfigEntry<float> PuddingSplitMinHealth;
        public static ConfigEntry<int> PuddingGenerations;
        public static ConfigEntry<float> MagminBurstRadius;
        public static ConfigEntry<float> MagminBurstDamage;
        public static ConfigEntry<float> FortitudeChance;

        /// <summary>Every entry is gameplay, so every one is synced.</summary>
        public static void Bind()
        {
            string s = Cfg.Section;
            // With the defaults of 1 to 3 extras, cultist groups have 2 to 4 members.
            CultistGroupExtraMin = TWConfig.Bind(s, "CultistGroupExtraMin", 1,
                "A natural cultist spawn brings this many (min) extra cultists along.",
                new AcceptableValueRange<int>(0, 8), true);
            // Each bound is checked only against 0 to 8, not against CultistGroupExtraMin.
            CultistGroupExtraMax = TWConfig.Bind(s, "CultistGroupExtraMax", 3,
                "... and at most this many extra cultists.",
                new AcceptableValueRange<int>(0, 8), true);
            // At 0.25 one group in four is led by a Necromancer, before NecromancerSpawnMultiplier
            // scales that chance.
            NecromancerGroupChance = TWConfig.Bind(s, "NecromancerGroupChance", 0.25f,
                "Chance that a cultist group is led by a Necromancer (replaces one extra cultist). Scaled by NecromancerSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f), true);
            // The key, not the field name, is what the config file stores, so renaming a key such
            // as GhoulParalyzeChance makes saved values fall back to the default.
            ParalyzeChance = TWConfig.Bind(s, "GhoulParalyzeChance", 0.6f,
                "Chance (0-1) that a Ghoul hit paralyses its target. Elves and half-elves are immune.",
                new AcceptableValueRange<float>(0f, 1f), true);
            ParalyzeSeconds = TWConfig.Bind(s, "GhoulParalyzeSeconds", 1f,
                "Seconds a Ghoul paralysis lasts.",
                new AcceptableValueRange<float>(0f, 10f), true);
            // At 3 s the default immunity is three times the default paralysis of 1 s; both ranges
            // accept 0.
            ParalyzeImmunitySeconds = TWConfig.Bind(s, "GhoulParalyzeImmunitySeconds", 3f,
                "Seconds after a paralysis during which the target cannot be paralysed again.",
                new AcceptableValueRange<float>(0f, 30f), true);
            // With the defaults of 4 damage per second for at most 4 seconds, an engulf deals up
            // to 16 acid damage unless the player breaks free earlier.
            EngulfDamagePerSecond = TWConfig.Bind(s, "CubeEngulfDamagePerSecond", 4f,
                "Acid damage per second to a player engulfed by a Gelatinous Cube (ignores armor).",
                new AcceptableValueRange<float>(0f, 50f), true);
            EngulfSeconds = TWConfig.Bind(s, "CubeEngulfSeconds", 4f,
                "Longest time a Gelatinous Cube holds an engulfed player.",
                new AcceptableValueRange<float>(0f, 30f), true);
            // The lower bound is 0.01 rather than 0, so breaking free always takes some damage to
            // the cube; at 0.2 a cube with 100 max HP must lose 20 HP.
            EngulfBreakFraction = TWConfig.Bind(s, "CubeEngulfBreakFraction", 0.2f,
                "The engulfed player breaks free once the cube has lost this fraction of its max HP since it engulfed (0.2 = 20%).",
                new AcceptableValueRange<float>(0.01f, 1f), true);
            // The defaults of 2 per second for 6 seconds give 12 damage per bleed.
            LeechBleedPerSecond = TWConfig.Bind(s, "LeechBleedPerSecond", 2f,
                "Damage per second of a Giant Leech bleed (ignores armor).",
                new AcceptableValueRange<float>(0f, 50f), true);
            LeechBleedSeconds = TWConfig.Bind(s, "LeechBleedSeconds", 6f,
                "Duration of a Giant Leech bleed.",
                new AcceptableValueRange<float>(0f, 30f), true);
            GrappleSeconds = TWConfig.Bind(s, "MoundGrappleSeconds", 1.5f,
                "Seconds a Shambling Mound hit roots its target.",
                new AcceptableValueRange<float>(0f, 10f), true);
            // The range goes up to 2, so a Wight can heal up to twice the damage it deals.
            LifeDrainFraction = TWConfig.Bind(s, "WightLifeDrainFraction", 0.5f,
                "Fraction of the damage a Wight deals that heals it (0.5 = half).",
                new AcceptableValueRange<float>(0f, 2f), true);
            // Intervals start at 3 s, so even the lowest setting allows at most one raise every 3
            // s; WightRaiseMax then caps how many zombies stay alive.
            WightRaiseInterval = TWConfig.Bind(s, "WightRaiseInterval", 20f,
                "Seconds between two zombies a Wight raises in a fight.",
                new AcceptableValueRange<float>(3f, 300f), true);
            WightRaiseMax = TWConfig.Bind(s, "WightRaiseMax", 2,
                "Most zombies a Wight keeps alive.",
                new AcceptableValueRange<int>(0, 10), true);
            NecromancerRaiseInterval = TWConfig.Bind(s, "NecromancerRaiseInterval", 12f,
                "Seconds between two skeletons a Necromancer raises in a fight.",
                new AcceptableValueRange<float>(3f, 300f), true);
            // At 0 a Necromancer keeps no skeletons alive, as WightRaiseMax does for zombies.
            NecromancerRaiseMax = TWConfig.Bind(s, "NecromancerRaiseMax", 3,
                "Most skeletons a Necromancer keeps alive.",
                new AcceptableValueRange<int>(0, 10), true);
            // The HP left must be strictly more than this value: at the default 20, a pudding left
            // on 25 HP splits and one left on exactly 20 does not.
            PuddingSplitMinHealth = TWConfig.Bind(s, "PuddingSplitMinHealth", 20f,
                "A Black Pudding splits only while it has more than this much HP left after the hit.",
                new AcceptableValueRange<float>(1f, 1000f), true);
            // At 0 a line never splits; at the default 2 the original splits and its halves may
            // split once more.
            PuddingGenerations = TWConfig.Bind(s, "PuddingGenerations", 2,
                "How many times a Black Pudding line may split (2 = the halves may split once more).",
                new AcceptableValueRange<int>(0, 5), true);
            MagminBurstRadius = TWConfig.Bind(s, "MagminBurstRadius", 3f,
                "Radius (m) of the fire burst when a Magmin dies.",
                new AcceptableValueRange<float>(0f, 15f), true);
            // The damage applies to each player in the radius, so at the defaults every player
            // within 3 m takes 14 fire damage.
            MagminBurstDamage = TWConfig.Bind(s, "MagminBurstDamage", 14f,
                "Fire damage of the Magmin death burst to each player in its radius.",
                new AcceptableValueRange<float>(0f, 200f), true);
            // A killing blow with fire or spirit damage skips the check; at 0.5, half of the other
            // killing blows leave the Zombie on 1 HP.
            FortitudeChance = TWConfig.Bind(s, "ZombieFortitudeChance", 0.5f,
                "Chance (0-1) that a killing blow without fire or spirit damage leaves a Zombie on 1 HP (Undead Fortitude).",
                new AcceptableValueRange<float>(0f, 1f), true);
        }
    }
}
