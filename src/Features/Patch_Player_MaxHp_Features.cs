/*
 * Adds DraconicHpPerLevel times the character level to the hp result of Player.GetTotalFoodValue,
 * for the local player with Draconic. Any error is logged and the value left unchanged.
 */
using System;
using HarmonyLib;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features {
[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class Patch_Player_MaxHp_Features {
    static void Postfix(Player __instance, ref float hp) { try { if(__instance != Player.m_localPlayer || FeatureState.R == null || !FeatureState.Draconic) return; hp += FeatureCfg.DraconicHpPerLevel.Value * FeatureState.Level; } catch(Exception e) { TWLog.Error("[Features] max HP postfix failed: " + e.Message); } }
}
}
