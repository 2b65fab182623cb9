/*
 * For the local player with ArmorUnhindered, raises a negative equipment movement modifier to 0.
 * Armor penalties disappear while bonuses stay.
 */
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Features {
[HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
internal static class Patch_Player_MovementModifier_Features {
    static void Postfix(Player __instance, ref float __result) {
        if(__result >= 0f || !FeatureState.ArmorUnhindered || __instance != Player.m_localPlayer) return;
        __result = 0f;
    }
}
}
