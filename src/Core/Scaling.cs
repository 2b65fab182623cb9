using BepInEx.Configuration;
using FennoTia.Skill;
using UnityEngine;

namespace FennoTia.Core
{
    /// <summary>How power grows: with character level (the tier curve, relative to the level at
    /// which a spell or feature first appears) and with skill (a factor from Floor at skill 0 to 1
    /// at skill 100), with a small random spread. Values come from the [Scaling] config, or the
    /// home values before it is bound.</summary>
    public static class Scaling
    {
        private const string Section = "Scaling";
        private static ConfigEntry<float> _floor, _variance, _perPoint, _cantripPerPoint, _tierPerLevel, _shillelaghInterval;
        private static ConfigEntry<bool> _cantripTrainOnlyOnHit;

        /// <summary>Skill factor at skill 0.</summary>
        public static float Floor => _floor != null ? _floor.Value : 0.4f;
        /// <summary>Random spread of a rolled value, ± this fraction.</summary>
        public static float Variance => _variance != null ? _variance.Value : 0.1f;
        /// <summary>Power per dice point of a levelled spell.</summary>
        public static float PowerPerDicePoint => _perPoint != null ? _perPoint.Value : 4f;
        /// <summary>Power per dice point of a cantrip.</summary>
        public static float CantripPowerPerDicePoint => _cantripPerPoint != null ? _cantripPerPoint.Value : 2.5f;
        /// <summary>Tier gained per character level above 1.</summary>
        public static float TierPerLevel => _tierPerLevel != null ? _tierPerLevel.Value : 0.1f;
        /// <summary>Cantrips train their skill only once they land (levelled spells always train).</summary>
        public static bool CantripTrainOnlyOnHit => _cantripTrainOnlyOnHit == null || _cantripTrainOnlyOnHit.Value;
        /// <summary>Shortest time between two Shillelagh trainings, seconds.</summary>
        public static float ShillelaghTrainingInterval => _shillelaghInterval != null ? _shillelaghInterval.Value : 5f;

        /// <summary>Bind the [Scaling] entries; called by CoreConfig.Init, before the spells read them.</summary>
        internal static void Init()
        {
            _floor = TWConfig.Bind(Section, "SkillFloor", 0.4f,
                "Power factor at skill 0; it rises evenly to 1 at skill 100.", new AcceptableValueRange<float>(0f, 1f), true);
            _variance = TWConfig.Bind(Section, "Variance", 0.1f,
                "Random spread of rolled values, plus or minus this fraction.", new AcceptableValueRange<float>(0f, 0.5f), true);
            _perPoint = TWConfig.Bind(Section, "PowerPerDicePoint", 4f,
                "Damage or healing per dice point of a levelled spell at its home level.", new AcceptableValueRange<float>(0.1f, 50f), true);
            _cantripPerPoint = TWConfig.Bind(Section, "CantripPowerPerDicePoint", 2.5f,
                "Damage or healing per dice point of a cantrip.", new AcceptableValueRange<float>(0.1f, 50f), true);
            _tierPerLevel = TWConfig.Bind(Section, "TierPerLevel", 0.1f,
                "Power tier gained per character level above 1 (tier 1 at level 1).", new AcceptableValueRange<float>(0f, 1f), true);
            _cantripTrainOnlyOnHit = TWConfig.Bind(Section, "CantripTrainOnlyOnHit", true,
                "Cantrips train their skill only when they hit something; levelled spells always train.", true);
            _shillelaghInterval = TWConfig.Bind(Section, "ShillelaghTrainingInterval", 5f,
                "Shortest time in seconds between two skill trainings from Shillelagh hits.", new AcceptableValueRange<float>(0f, 120f), true);
        }

        /// <summary>The power tier at a character level: 1 at level 1, rising by TierPerLevel.</summary>
        public static float TierAt(int level)
        {
            level = Mathf.Clamp(level, 1, 20);
            return 1f + TierPerLevel * (level - 1);
        }

        /// <summary>The tier at a character level relative to the tier at the home level (the level
        /// where the spell or feature first appears).</summary>
        public static float TierScale(int characterLevel, int homeLevel)
        {
            return TierAt(characterLevel) / TierAt(Mathf.Max(1, homeLevel));
        }

        /// <summary>The skill factor: Floor at skill 0, 1 at skill 100.</summary>
        public static float Factor(float skillLevel) => Spells.SpellPower.SkillFactor(skillLevel, Floor);

        /// <summary>A factor with the random spread applied.</summary>
        public static float Spread(float factor)
        {
            float v = Variance;
            return v <= 0f ? factor : factor * (1f + Random.Range(-v, v));
        }

        /// <summary>A power scaled by the player's skill, with the random spread.</summary>
        public static float Value(float power, Player p, Skills.SkillType skill)
        {
            return power * Spread(Factor(SkillLevels.Get(p, skill)));
        }

        /// <summary>Train a player's skill.</summary>
        public static void Train(Player p, Skills.SkillType skill, float amount)
        {
            SkillLevels.Train(p, skill, amount);
        }

        /// <summary>The full-caster level at which a spell level first appears: 1 for cantrips and
        /// 1st level, then 3, 5, 7 ... 17 for 9th.</summary>
        public static int HomeLevelForSpellLevel(int spellLevel)
        {
            if (spellLevel <= 1) return 1;
            return 2 * Mathf.Min(9, spellLevel) - 1;
        }
    }
}
