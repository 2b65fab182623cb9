using System;
using FennoTia.Core;
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Bestiary.Mimic
{
    /// <summary>
    /// Forest-crypt chests that are mimics: whether a chest is one is decided from its ZDO id
    /// (the same for everybody) against Cfg.MimicChance times MimicSpawnMultiplier. Opening a
    /// mimic chest removes it and puts a TW_Mimic in its place, carrying the chest's contents and
    /// turned on whoever opened it.
    /// </summary>
    internal static class MimicChest
    {
        internal const string MimicPrefab = "TW_Mimic";
        internal static readonly string[] ChestPrefabs = { "TreasureChest_forestcrypt" };

        internal static bool IsCandidate(Container chest)
        {
            return chest != null && Array.IndexOf(ChestPrefabs, Utils.GetPrefabName(chest.gameObject)) >= 0;
        }

        /// <summary>The chance in force: 0 while the Mimic is disabled or not registered.</summary>
        internal static float Chance()
        {
            CreatureDef def = Catalog.ById("Mimic");
            if (def == null || !def.Registered || !def.SpawnsAllowed || Cfg.MimicChance == null) return 0f;
            return Mathf.Clamp01(Cfg.MimicChance.Value * def.SpawnMultiplier.Value);
        }

        /// <summary>A number in [0, 1) fixed by the chest's id (a 64-bit integer mix of both parts).</summary>
        internal static float Roll(long userId, uint id)
        {
            ulong x = unchecked((ulong)userId * 0x9E3779B97F4A7C15UL ^ id);
            x ^= x >> 33;
            x = unchecked(x * 0xFF51AFD7ED558CCDUL);
            x ^= x >> 33;
            return (x & 0xFFFFFFUL) / 16777216f;
        }

        internal static bool IsMimic(Container chest)
        {
            ZNetView nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            ZDOID id = nview.GetZDO().m_uid;
            return Roll(id.UserID, id.ID) < Chance();
        }

        /// <summary>Replaces the chest by a mimic; null when the mimic prefab is missing.</summary>
        internal static GameObject Convert(Container chest, Humanoid opener)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(MimicPrefab) : null;
            if (prefab == null) return null;
            Transform t = chest.transform;
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;
            string hoard = TWMimicHoard.Serialize(chest.GetInventory());
            ZNetView chestView = chest.GetComponent<ZNetView>();
            chestView.ClaimOwnership();
            ZNetScene.instance.Destroy(chest.gameObject);

            GameObject mimic = UnityEngine.Object.Instantiate(prefab, pos, rot);
            ZNetView nview = mimic.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) nview.GetZDO().Set(TWMimicHoard.HoardKey, hoard);
            if (opener != null)
            {
                opener.Message(MessageHud.MessageType.Center, "$tw_mimic_reveal");
                MonsterAI ai = mimic.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetAlerted(true);
                    ai.m_targetCreature = opener;
                }
            }
            TWLog.Info("[Bestiary] a chest at " + pos + " was a mimic");
            return mimic;
        }
    }

    /// <summary>Opening a forest-crypt chest that is a mimic wakes the mimic instead.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class Patch_Container_Interact_Mimic
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold) return true;
            try
            {
                if (!MimicChest.IsCandidate(__instance) || !MimicChest.IsMimic(__instance)) return true;
                if (MimicChest.Convert(__instance, character) == null) return true;
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Safe.Log(nameof(Patch_Container_Interact_Mimic), ex);
                return true;
            }
        }
    }
}
