/*
 * Turns a character's class and armor proficiency into a spell power multiplier. Init binds the
 * ArmorFit config entries. SpellMultiplier reads a live player's class and worn gear, while
 * PreviewMultiplier works from character records and assumes proficient armor for anyone but the
 * local player. Both pass their values to CalibratedMultiplier, which scales the raw value from
 * PowerMultiplier.
 */
using System;
using FennoTia.Core;

namespace FennoTia.Effects
{
    public static class ArmorFit
    {
        internal static BepInEx.Configuration.ConfigEntry<string> Categories;
        internal static BepInEx.Configuration.ConfigEntry<string> MetalKeywords;
        internal static BepInEx.Configuration.ConfigEntry<float> ProficientBonus;
        internal static BepInEx.Configuration.ConfigEntry<float> NonProficientPenalty;
        internal static BepInEx.Configuration.ConfigEntry<float> StaminaPenalty;

        /// <summary>
        /// Must run before the entries are read. Until then the fields are null, and callers fall
        /// back to the literal defaults through the ?? operators.
        /// </summary>
        internal static void Init()
        {
            Categories = TWConfig.Bind("ArmorFit", "Categories", "",
                "Prefab=Robes/Light/Medium/Heavy overrides. Applied after existing Core ArmorOverrides.", true);
            MetalKeywords = TWConfig.Bind("ArmorFit", "DruidMetalKeywords", CoreConfig.DruidMetalKeywords.Value,
                "Metal prefab fragments; Druids treat these pieces and shields as non-proficient.", true);
            ProficientBonus = TWConfig.Bind("ArmorFit", "ProficientSpellBonus", 0.10f,
                "Spell power bonus in proficient armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
            NonProficientPenalty = TWConfig.Bind("ArmorFit", "NonProficientSpellPenalty", 0.30f,
                "Spell power penalty in non-proficient armor.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f), true);
            StaminaPenalty = TWConfig.Bind("ArmorFit", "NonProficientStaminaPenalty", CoreConfig.NonProfArmorStamina.Value,
                "Extra attack/dodge stamina cost in non-proficient armor.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f), true);
        }

        /// <summary>
        /// Non-casters are unaffected. A penalty above 1 floors the result at 0 rather than going
        /// negative, and a negative bonus counts as no bonus.
        /// </summary>
        public static float PowerMultiplier(bool caster, bool proficient, float bonus = 0.10f, float penalty = 0.30f)
        {
            if (!caster) return 1f;
            if (!proficient) return Math.Max(0f, 1f - penalty);
            return 1f + Math.Max(0f, bonus);
        }

        /// <summary>
        /// Divides the raw value by 1.1. With the default bonus and penalty, a proficient caster
        /// gets 1.10 / 1.1 = 1.0 and a non-proficient one gets 0.70 / 1.1 ≈ 0.636.
        /// </summary>
        public static float CalibratedMultiplier(bool caster, bool proficient, float bonus = 0.10f, float penalty = 0.30f)
        {
            if (!caster) return 1f;
            return PowerMultiplier(true, proficient, bonus, penalty) / 1.1f;
        }

        public static float SpellMultiplier(Player player)
        {
            if (player == null) return 1f;
            // A class missing from ClassData counts as a non-caster, which gives a multiplier of
            // 1.
            ClassDef def = ClassData.Get(CharacterApi.ClassOf(player));
            bool caster = def != null && def.Caster != CasterType.None;
            return CalibratedMultiplier(caster, CharacterApi.IsArmorProficient(player),
                ProficientBonus?.Value ?? 0.10f, NonProficientPenalty?.Value ?? 0.30f);
        }

        internal static float PreviewMultiplier(CharacterRecord record)
        {
            if (record == null) return 1f;
            // Only the record exposed as CharacterApi.Local is matched to the spawned local
            // player. If that player is not in the world yet, the record is handled like any
            // other.
            if (record == CharacterApi.Local && Player.m_localPlayer != null)
            {
                // For local player we know the actual gear state, so use it
                return SpellMultiplier(Player.m_localPlayer);
            }
            // For browsing other characters, assume proficient armor
            ClassDef def = ClassData.Get(record.Class);
            return CalibratedMultiplier(def != null && def.Caster != CasterType.None, true,
                ProficientBonus?.Value ?? 0.10f, NonProficientPenalty?.Value ?? 0.30f);
        }
    }
}
