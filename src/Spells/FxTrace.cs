/*
 * Three Harmony postfixes pass damage, status-effect and heal calls to FxTools after the game
 * method has run, but only while FxTools.TraceOn is set. Each wraps its call in try/catch, so a
 * failing trace becomes a debug log line and the game call itself is unaffected.
 */
using System;
using HarmonyLib;
using FennoTia.Core;

namespace FennoTia.Spells {
    [HarmonyPatch(typeof(Character), "Damage", typeof(HitData))]
    static class Patch_Character_Damage_FxTrace {
        static void Postfix(Character __instance, HitData hit) {
            if (!FxTools.TraceOn) return;
            try { FxTools.OnDamage(__instance, hit); }
            catch (Exception ex) { TWLog.Debug("[Fx] trace of damage failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    static class Patch_SEMan_AddStatusEffect_FxTrace {
        /// <summary>
        /// Harmony binds these parameters by name, so the overload's trailing short argument is
        /// simply not taken.
        /// </summary>
        static void Postfix(SEMan __instance, int nameHash, bool resetTime, int itemLevel,
                            float skillLevel) {
            if (!FxTools.TraceOn) return;
            try { FxTools.OnStatus(__instance, nameHash, resetTime, itemLevel, skillLevel); }
            catch (Exception ex) { TWLog.Debug("[Fx] trace of a status effect failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "Heal", typeof(float), typeof(bool))]
    static class Patch_Character_Heal_FxTrace {
        /// <summary>
        /// The bool argument of Heal is not bound; only the healed amount is passed on.
        /// </summary>
        static void Postfix(Character __instance, float hp) {
            if (!FxTools.TraceOn) return;
            try { FxTools.OnHeal(__instance, hp); }
            catch (Exception ex) { TWLog.Debug("[Fx] trace of a heal failed: " + ex.Message); }
        }
    }
}
