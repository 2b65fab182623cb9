/*
 * Runs after every Character's Awake and adds behaviour components by prefab name: encounter logic
 * for configured bosses, the minion guard for non-player TW_ prefabs, and a dragon look for two
 * prefabs.
 */
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Bestiary;

/// <summary>Attaches boss AI once when the character actually wakes (after prefab init).</summary>
[HarmonyPatch(typeof(Character), "Awake")]
internal static class MountainBossAwake
{
    private static void Postfix(Character __instance)
    {
        if (BossConfig.Bosses.ContainsKey(Utils.GetPrefabName(__instance.gameObject)))
        {
            __instance.gameObject.AddComponent<MountainEncounter>();
        }

        if (!__instance.IsPlayer() && Utils.GetPrefabName(__instance.gameObject).StartsWith("TW_", System.StringComparison.Ordinal))
        {
            __instance.gameObject.AddComponent<BossMinionGuard>();
        }

        // The checks are independent, so TW_WhiteWyrmling also gets the minion guard.
        if (Utils.GetPrefabName(__instance.gameObject) == "Dragon" ||
            Utils.GetPrefabName(__instance.gameObject) == "TW_WhiteWyrmling")
        {
            __instance.gameObject.AddComponent<DragonAppearance>();
        }
    }
}
