/*
 * Grows nearby plants and makes picked, respawning pickables ripe again, at a spell-point cost.
 * Cast gathers every network view within a radius set by slot level and Farming skill. It sorts
 * them into plants that report healthy and picked pickables, and fails without spending points if
 * both lists are empty. Only then are the points spent and each item acted on; a failure on one
 * item is logged and skipped. The three lists are static and shared by all casts, and each cast
 * leaves them empty.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Druid feature, Wild Growth. Spend spell points to grow the healthy plants
    /// nearby and make picked bushes ripe again; nothing new is planted.
    /// </summary>
    internal static class WildGrowth
    {
        public static float RadiusFor(Player p, int slotLevel)
        {
            float botany = p.GetSkillLevel(Skills.SkillType.Farming);
            // Farming skill scales the radius from GrowthMinFactor at skill 0 up to full size at
            // skill 100 and above. For example, take a base of 6, 2 per slot, slot level 3, a
            // minimum factor of 0.5 and Farming 50: f = 0.75, so the radius is (6 + 6) × 0.75 = 9.
            float f = Mathf.Lerp(FeatureCfg.GrowthMinFactor.Value, 1f, Mathf.Clamp01(botany / 100f));
            return (FeatureCfg.GrowthBaseRadius.Value + FeatureCfg.GrowthPerSlot.Value * slotLevel) * f;
        }

        public static bool Cast(Player p, out string fail)
        {
            fail = null;
            CharacterRecord r = FeatureState.Rec;
            // This check runs before the scan, so a caster who is short pays nothing for it. The
            // points are only taken by TrySpend further down.
            if (SpellPoints.Current(p) < AbilityRules.GrowthCost.Value)
            { fail = "Wild Growth needs " + AbilityRules.GrowthCost.Value + " spell points."; return false; }
            if (ZNetScene.instance == null) { fail = ""; return false; }

            float radius = RadiusFor(p, CharacterApi.HighestSlotLevel(r));
            Vector3 at = p.transform.position;
            float r2 = radius * radius;

            Plants.Clear();
            Bushes.Clear();
            // Collect first, act after, so the instance list is not changed while
            // it is being scanned.
            Views.Clear();
            foreach (ZNetView v in ZNetScene.instance.m_instances.Values)
            {
                if (v == null) continue;
                if ((v.transform.position - at).sqrMagnitude > r2) continue;
                Views.Add(v);
            }

            int blocked = 0;
            int cap = FeatureCfg.GrowthMaxPlants.Value;
            for (int i = 0; i < Views.Count; i++)
            {
                ZNetView v = Views[i];
                if (v == null || !v.IsValid()) continue;
                Plant plant = v.GetComponent<Plant>();
                if (plant != null)
                {
                    // Once the cap is reached, further plants are skipped and are not counted as
                    // blocked.
                    if (Plants.Count >= cap) continue;
                    // Health is refreshed before m_status is read. Plants that are not healthy
                    // only add to the count shown in the failure message.
                    plant.UpdateHealth(1e9);
                    if (plant.m_status == Plant.Status.Healthy) Plants.Add(plant);
                    else blocked++;
                    continue;
                }
                Pickable pick = v.GetComponent<Pickable>();
                // Only pickables that respawn over time and are picked right now qualify. A view
                // that has a Plant never reaches this test.
                if (pick != null && pick.m_respawnTimeMinutes > 0f && pick.GetPicked())
                    Bushes.Add(pick);
            }
            Views.Clear();

            if (Plants.Count == 0 && Bushes.Count == 0)
            {
                fail = blocked > 0
                    ? "Nothing nearby can grow here (" + blocked + " plant(s) lack sun, space or the right ground)."
                    : "Nothing nearby to grow.";
                return false;
            }
            if (!SpellPoints.TrySpend(p, AbilityRules.GrowthCost.Value))
            { fail = "Wild Growth needs " + AbilityRules.GrowthCost.Value + " spell points."; return false; }

            int grown = 0, fruited = 0, n = 0;
            for (int i = 0; i < Plants.Count; i++)
            {
                Plant plant = Plants[i];
                if (plant == null) continue;
                ZNetView v = plant.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                Vector3 pos = plant.transform.position;
                try
                {
                    // Ownership is claimed before Grow is called. A non-null result from Grow is
                    // what counts as grown.
                    v.ClaimOwnership();
                    if (plant.Grow() != null)
                    {
                        grown++;
                        // Both loops share n, so at most 10 impact effects play per cast in all,
                        // with plants first.
                        if (n++ < 10) SpellBridge.FxOneShot("fx_greenroots_projectile_hit", pos, Vector3.up, 0.8f);
                    }
                }
                catch (Exception ex) { TWLog.Debug("[Features] growing a plant failed: " + ex.Message); }
            }
            for (int i = 0; i < Bushes.Count; i++)
            {
                Pickable pick = Bushes[i];
                if (pick == null) continue;
                ZNetView v = pick.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                try
                {
                    // The unpicked state goes to every peer. A bush counts as ripe once this call
                    // returns without throwing.
                    v.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
                    fruited++;
                    if (n++ < 10) SpellBridge.FxOneShot("fx_greenroots_projectile_hit", pick.transform.position, Vector3.up, 0.6f);
                }
                catch (Exception ex) { TWLog.Debug("[Features] ripening a bush failed: " + ex.Message); }
            }
            Plants.Clear();
            Bushes.Clear();

            // Effect size follows the radius within a clamp: radius 16 gives 2, while radius 40
            // gives 5, which is clamped to 3.
            SpellBridge.FxOneShot("fx_gdking_rootspawn", at, Vector3.up, Mathf.Clamp(radius / 8f, 0.6f, 3f));
            Scaling.Train(p, Skills.SkillType.Farming, 1f);

            string what = grown > 0 && fruited > 0
                ? grown + " plants grown, " + fruited + " bushes ripe"
                : grown > 0 ? grown + " plants grown" : fruited + " bushes ripe";
            FeatureUi.Toast("Wild Growth: " + what);
            return true;
        }

        private static readonly List<Plant> Plants = new List<Plant>(64);
        private static readonly List<Pickable> Bushes = new List<Pickable>(64);
        private static readonly List<ZNetView> Views = new List<ZNetView>(512);
    }
}
