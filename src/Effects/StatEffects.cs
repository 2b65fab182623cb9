/*
 * Applies the local character's ability modifiers and class proficiencies to game stats. Each
 * effect first asks Rec for the local record and does nothing until that record is confirmed, and
 * each Harmony patch ignores any Player other than the local one. Outgoing damage is scaled
 * through a DamagePipeline handler. Postfixes add to max HP and carry weight and adjust attack and
 * dodge stamina, and a prefix scales skill experience. Trader prices change with the MAG modifier
 * on per-item clones, so the trader's own entries are never altered.
 */
using System;
using HarmonyLib;
using UnityEngine;
using FennoTia.Core;
using FennoTia.Rules;

namespace FennoTia.Effects
{
    internal static class StatEffects
    {
        internal static void Register()
        {
            // Hooks OutgoingDamage into the shared damage pipeline under the key
            // tw.stats.outgoing. It is called from core setup.
            DamagePipeline.AddOutgoing(10, "tw.stats.outgoing", OutgoingDamage);
        }

        internal static CharacterRecord Rec()
        {
            CharacterRecord r = CharacterStore.Local;
            // An unconfirmed record is treated the same as no record, so every stat effect stays
            // off until the character is confirmed.
            return (r != null && r.Confirmed) ? r : null;
        }

        internal static bool IsStrSkill(Skills.SkillType s) =>
            s == Skills.SkillType.Swords || s == Skills.SkillType.Clubs || s == Skills.SkillType.Polearms ||
            s == Skills.SkillType.Spears || s == Skills.SkillType.Axes || s == Skills.SkillType.Unarmed;

        internal static bool IsDexSkill(Skills.SkillType s) =>
            s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows || s == Skills.SkillType.Knives;

        /// <summary>
        /// A missing class and any non-weapon skill count as proficient. Only weapon skills outside
        /// the class's WeaponSkills list are penalised.
        /// </summary>
        internal static bool IsSkillProficient(ClassDef def, Skills.SkillType skill)
        {
            if (def == null) return true;
            if (!ClassData.IsWeaponSkill(skill)) return true;
            return Array.IndexOf(def.WeaponSkills, skill) >= 0;
        }

        private static void OutgoingDamage(Player attacker, Character target, HitData hit)
        {
            CharacterRecord r = Rec();
            if (r == null) return;
            Skills.SkillType skill = hit.m_skill;
            float mult = 1f;
            // Example: if StrMeleeDamagePerMod were 0.05 and the STR modifier +3, a sword hit
            // would get 1 + 0.15 = 1.15. Skills that are neither STR nor DEX skills stay at 1.
            if (IsStrSkill(skill)) mult += CoreConfig.StrMeleeDamagePerMod.Value * CharacterApi.Mod(r, Stat.STR);
            else if (IsDexSkill(skill)) mult += CoreConfig.DexRangedDamagePerMod.Value * CharacterApi.Mod(r, Stat.DEX);
            // The 0.1 floor stops a large negative modifier from zeroing or inverting damage. It
            // is applied before the non-proficiency factor, so that factor can still push the
            // result lower.
            if (mult < 0.1f) mult = 0.1f;
            if (!IsSkillProficient(ClassData.Get(r.Class), skill)) mult *= CoreConfig.NonProfWeaponDamage.Value;
            if (!Mathf.Approximately(mult, 1f)) DamagePipeline.Scale(hit, mult);
        }

        internal static float DexStaminaDelta()
        {
            CharacterRecord r = Rec();
            if (r == null) return 0f;
            // The value is negated so that a positive DEX modifier lowers the stamina modifier: a
            // per-mod value of 0.02 with DEX +2 gives -0.04.
            return -CoreConfig.DexStaminaPerMod.Value * CharacterApi.Mod(r, Stat.DEX);
        }

        internal static float ArmorStaminaDelta(Player p)
        {
            if (Rec() == null) return 0f;
            // Proficient armor adds nothing. Otherwise the ArmorFit penalty applies, falling back
            // to the core setting when ArmorFit has not been initialised.
            if (ArmorClassifier.IsLocalProficientCached(p))
                return 0f;
            return ArmorFit.StaminaPenalty?.Value ?? CoreConfig.NonProfArmorStamina.Value;
        }

        /// <summary>
        /// Floors the combined stamina modifier at -0.9. There is no upper limit, so penalties add
        /// up without a cap.
        /// </summary>
        internal static float Clamp(float modifier) =>
            Mathf.Max(-0.9f, modifier);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class Patch_Player_GetTotalFoodValue
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                CharacterRecord r = StatEffects.Rec();
                if (r == null) return;
                ClassDef def = ClassData.Get(r.Class);
                if (def == null) return;
                // Adds the class bonus to the hp total the game computes here. The bonus comes
                // from level, hit die and CON modifier, scaled by HpPerLevelScale.
                hp += DndMath.MaxHpBonus(r.Level, def.HitDie, CharacterApi.Mod(r, Stat.CON), CoreConfig.HpPerLevelScale.Value);
            }
            catch (Exception e) { TWLog.Error("[Stats] max HP postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class Patch_Player_GetMaxCarryWeight
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                CharacterRecord r = StatEffects.Rec();
                if (r == null) return;
                __result += CoreConfig.StrCarryPerMod.Value * CharacterApi.Mod(r, Stat.STR);
                // A strongly negative STR modifier could push capacity below zero, so it is
                // floored at 0.
                if (__result < 0f) __result = 0f;
            }
            catch (Exception e) { TWLog.Error("[Stats] carry postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
    internal static class Patch_Player_AttackStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // Sums the existing gear modifier, the DEX reduction and any non-proficient armor
                // penalty before clamping. For example, 0.1 - 0.04 + 0.3 = 0.36 with a 0.3 armor
                // penalty.
                __result = StatEffects.Clamp(__result + StatEffects.DexStaminaDelta() + StatEffects.ArmorStaminaDelta(__instance));
            }
            catch (Exception e) { TWLog.Error("[Stats] attack stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    internal static class Patch_Player_DodgeStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // Uses the same combination as the attack cost, so DEX and armor proficiency
                // affect dodging in the same way.
                __result = StatEffects.Clamp(__result + StatEffects.DexStaminaDelta() + StatEffects.ArmorStaminaDelta(__instance));
            }
            catch (Exception e) { TWLog.Error("[Stats] dodge stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
    internal static class Patch_Player_RunStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
            }
            catch (Exception e) { TWLog.Error("[Stats] run stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentJumpStaminaModifier")]
    internal static class Patch_Player_JumpStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
            }
            catch (Exception e) { TWLog.Error("[Stats] jump stamina postfix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentBlockStaminaModifier")]
    internal static class Patch_Player_BlockStamina
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
            }
            catch (Exception e) { TWLog.Error("[Stats] block stamina postfix failed: " + e.Message); }
        }
    }

    // ---------------------------------------------------------------- Proficiency-based skill learning
    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    internal static class Patch_Player_RaiseSkill
    {
        private static void Prefix(Player __instance, Skills.SkillType skill, ref float value)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                CharacterRecord r = StatEffects.Rec();
                if (r == null) return;
                ClassDef def = ClassData.Get(r.Class);
                bool proficient = StatEffects.IsSkillProficient(def, skill);
                // Runs as a prefix so the raise amount is scaled before the game applies it.
                // SkillData.XpMultiplier decides how class, skill and proficiency combine.
                value *= SkillData.XpMultiplier(r.Class, skill, proficient, CoreConfig.NonProfWeaponSkillGain.Value);
            }
            catch (Exception e) { TWLog.Error("[Stats] skill gain prefix failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class Patch_Trader_GetAvailableItems
    {
        /// <summary>
        /// Maps each trader-owned TradeItem to a single reusable clone, so repeated calls return
        /// the same objects rather than fresh copies. Entries are never removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Trader.TradeItem, Trader.TradeItem> Clones =
            new System.Collections.Generic.Dictionary<Trader.TradeItem, Trader.TradeItem>();
        internal static float PriceFactor()
        {
            CharacterRecord r = StatEffects.Rec();
            if (r == null) return 1f;
            float limit = CoreConfig.TraderDiscountLimit.Value;
            // Example: TraderDiscountPerMag 0.02 and MAG +3 give a 0.06 discount and a factor of
            // 0.94. A negative modifier gives a surcharge instead, and both directions are capped
            // at the limit.
            float discount = UnityEngine.Mathf.Clamp(CoreConfig.TraderDiscountPerMag.Value * CharacterApi.Mod(r, Stat.MAG), -limit, limit);
            return 1f - discount;
        }

        private static void Postfix(ref System.Collections.Generic.List<Trader.TradeItem> __result)
        {
            try
            {
                if (__result == null || __result.Count == 0 || Player.m_localPlayer == null) return;
                float factor = PriceFactor();
                // With no price change, the trader's original list is returned as it is.
                if (Mathf.Approximately(factor, 1f)) return;

                // GetAvailableItems returns the trader's own definition objects.
                // Never mutate those shared prices; native purchase/tooltips read the returned clone.
                System.Collections.Generic.List<Trader.TradeItem> discounted =
                    new System.Collections.Generic.List<Trader.TradeItem>(__result.Count);
                foreach (Trader.TradeItem original in __result)
                {
                    if (!Clones.TryGetValue(original, out Trader.TradeItem item))
                    {
                        // The clone takes the original's fields except the price. The price is
                        // recomputed below from the original on every call, so a changed modifier
                        // or setting also reaches cached clones.
                        item = new Trader.TradeItem
                        {
                            m_prefab = original.m_prefab, m_stack = original.m_stack,
                            m_requiredGlobalKey = original.m_requiredGlobalKey, m_levelUpEffect = original.m_levelUpEffect,
                            m_buyPlayerEffects = original.m_buyPlayerEffects, m_icon = original.m_icon,
                            m_name = original.m_name, m_tooltip = original.m_tooltip, m_buyKey = original.m_buyKey,
                            m_incrementKey = original.m_incrementKey, m_incrementAmount = original.m_incrementAmount
                        };
                        Clones[original] = item;
                    }
                    // Prices of zero or below pass through unchanged. Other prices round to the
                    // nearest whole number and never fall below 1: 100 with factor 0.94 becomes
                    // 94, and 1 with factor 0.4 stays 1.
                    item.m_price = original.m_price <= 0
                        ? original.m_price
                        : Mathf.Max(1, Mathf.RoundToInt(original.m_price * factor));
                    discounted.Add(item);
                }
                __result = discounted;
            }
            catch (Exception e) { TWLog.Error("[Trader] discount postfix failed: " + e.Message); }
        }
    }
}
