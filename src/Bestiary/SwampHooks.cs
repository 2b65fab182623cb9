using System;
using HarmonyLib;
using Jotunn.Managers;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The hooks no single creature can make on its own: the damage-observer stages of TWCreature
    /// joined to the damage pipeline, the death bursts, the kill-XP multiplier (SwampUtil.XpKey)
    /// and the pact hound's registration.
    /// </summary>
    public static class SwampHooks
    {
        public static void Register()
        {
            // Incoming runs on the target's owner before armor and resistances; the observers see it
            // after the spell and boss scaling.
            DamagePipeline.AddIncoming(480, "tw.bestiary.observers", Incoming);
            // Last of the final stage, so the observers see the total that comes off health.
            DamagePipeline.AddFinal(1000, "tw.bestiary.observers", BeforeApply);
            DamagePipeline.OnCharacterDied += OnDied;
            TW_PactHound.AddLocalization();
            CreatureManager.OnVanillaCreaturesAvailable += TW_PactHound.Register;
        }

        /// <summary>The creature's hook point when it has damage observers, else null.</summary>
        internal static TWCreature Observed(Character c)
        {
            TWCreature creature = c != null ? c.GetComponent<TWCreature>() : null;
            return creature != null && creature.HasObservers ? creature : null;
        }

        private static void Incoming(Character target, HitData hit)
        {
            TWCreature creature = Observed(target);
            if (creature != null) creature.Incoming(hit);
        }

        private static void BeforeApply(Character target, HitData hit, ref float total)
        {
            TWCreature creature = Observed(target);
            if (creature == null) return;
            float entry = hit.GetTotalDamage();
            // The observers see the hit at the stage's total, as it will come off health.
            if (entry > 0f && Mathf.Abs(total - entry) > 0.0001f) hit.m_damage.Modify(total / entry);
            creature.BeforeApply(hit);
            float after = hit.GetTotalDamage();
            // The stage rescales the hit by total / entry when it ends, so the hit goes back to its
            // entry size (keeping what the observers changed) and the total carries their result.
            if (after > 0f && entry > 0f) hit.m_damage.Modify(entry / after);
            total = after;
        }

        private static void OnDied(Character victim, HitData hit)
        {
            TWMagminBurst burst = victim.GetComponent<TWMagminBurst>();
            if (burst != null) burst.Burst();
        }
    }

    /// <summary>After the damage is applied: TWCreature.AfterApply, with the health from BeforeApply.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class Patch_TWCreature_AfterApply
    {
        private static void Postfix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit == null) return;
            try
            {
                TWCreature creature = SwampHooks.Observed(__instance);
                if (creature != null) creature.AfterApply(hit);
            }
            catch (Exception e) { Safe.Log("Character.ApplyDamage postfix", e); }
        }
    }

    /// <summary>The kill XP is multiplied by the creature's ZDO XpKey (0 for raised minions, 0.5 per pudding split).</summary>
    [HarmonyPatch(typeof(Progression), nameof(Progression.KillXp))]
    internal static class Patch_Progression_KillXp_XpKey
    {
        private static void Postfix(Character victim, ref int __result)
        {
            if (__result <= 0) return;
            ZDO zdo = SwampUtil.Zdo(victim);
            if (zdo == null) return;
            float mult = zdo.GetFloat(SwampUtil.XpKey, 1f);
            if (mult != 1f) __result = Mathf.Max(0, Mathf.RoundToInt(__result * mult));
        }
    }

    /// <summary>Remembers which character is dying while its death effects spawn the ragdoll.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Patch_Character_OnDeath_Ragdoll
    {
        internal static Character Dying;

        private static void Prefix(Character __instance) { Dying = __instance; }

        private static void Finalizer() { Dying = null; }
    }

    /// <summary>A ragdoll set up during a death takes the dying Owlbear's look.</summary>
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    internal static class Patch_Ragdoll_Setup_Owlbear
    {
        private static void Postfix(Ragdoll __instance)
        {
            Character dying = Patch_Character_OnDeath_Ragdoll.Dying;
            if (dying == null) return;
            try { TWOwlbearLook.StyleRagdoll(dying, __instance); }
            catch (Exception e) { Safe.Log("Ragdoll.Setup postfix", e); }
        }
    }
}
