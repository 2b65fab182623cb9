using BepInEx.Configuration;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Class ability numbers the passives and Wild Growth read: the Barbarian's Unarmored Defense,
    /// critical-hit chance, each Divine Smite hit, and the cost of Wild Growth. The config entries
    /// are bound by Init at the features' start, synced like the other [Features] settings.
    /// </summary>
    internal static class AbilityRules
    {
        private const string S = "Features";

        internal static ConfigEntry<float> UnarmoredMelee, UnarmoredReduction, SmiteHitFraction, SmiteStagger;
        internal static ConfigEntry<int> GrowthCost;

        internal static void Init()
        {
            UnarmoredMelee = TWConfig.Bind(S, "UnarmoredMeleeBonus", 0.1f,
                "Barbarian Unarmored Defense: extra melee damage while no armor (or only robes) is worn, 0.1 = +10%.",
                new AcceptableValueRange<float>(0f, 1f), true);

            UnarmoredReduction = TWConfig.Bind(S, "UnarmoredDamageReduction", 0.1f,
                "Barbarian Unarmored Defense: less damage taken while no armor (or only robes) is worn, 0.1 = -10%.",
                new AcceptableValueRange<float>(0f, 0.9f), true);

            SmiteHitFraction = TWConfig.Bind(S, "SmiteHitFraction", 0.5f,
                "Divine Smite: the share of the smite's radiant power that each melee hit adds while the smite lasts.",
                new AcceptableValueRange<float>(0.05f, 2f), true);

            SmiteStagger = TWConfig.Bind(S, "SmiteStagger", 1.5f,
                "Divine Smite: stagger multiplier of a smiting hit.",
                new AcceptableValueRange<float>(1f, 5f), true);

            GrowthCost = TWConfig.Bind(S, "WildGrowthCost", 2,
                "Druid Wild Growth: spell points it costs.",
                new AcceptableValueRange<int>(0, 20), true);
        }

        /// <summary>
        /// The local Barbarian's Unarmored Defense is on: the feature is held and the worn armor is
        /// none or robes. Other players never count.
        /// </summary>
        internal static bool BarbarianDefense(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return false;
            if (!CharacterApi.HasFeature(CharacterApi.Local, "unarmored_defense_con")) return false;
            return CharacterApi.WornArmorCategory(p) <= ArmorCategory.Robes;
        }

        /// <summary>Critical-hit chance: Improved Critical and Savage Attacks each add theirs, up to 1.</summary>
        internal static float CriticalChance(bool improved, bool savage, float improvedChance, float savageChance)
        {
            float chance = (improved ? improvedChance : 0f) + (savage ? savageChance : 0f);
            return Mathf.Clamp01(chance);
        }
    }
}
