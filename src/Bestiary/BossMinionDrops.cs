using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Bestiary;

/// <summary>Boss minions must never grant the player boss materials (obscure drop-table path).</summary>
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
internal static class BossMinionDrops
{
    private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
    {
        // A missing ZDO counts as not a minion, so the original drop generation still runs.
        if (SwampUtil.Zdo(__instance)?.GetBool("TW_bossMinion") != true)
        {
            return true;
        }

        // Returning false skips the original method, and the empty list means nothing drops.
        __result = new List<KeyValuePair<GameObject, int>>();
        return false;
    }
}
