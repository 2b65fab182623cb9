using HarmonyLib;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Life Drain (Wight): heals WightLifeDrainFraction of the health its hits take.</summary>
    public sealed class TWLifeDrain : MonoBehaviour, ITWHitLanded
    {
        private Character _character;
        /// <summary>The target's health just before the hit, set by Patch_Character_Damage_LifeDrain.</summary>
        internal float TargetHealthBefore;

        private void Awake() { _character = GetComponent<Character>(); }

        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            if (_character == null || hit == null || _character.IsDead() || !_character.IsOwner()) return;
            // The health the target lost, after its armour, resistances and blocking.
            float heal = (TargetHealthBefore - target.GetHealth()) * SwampCfg.LifeDrainFraction.Value;
            if (heal > 0f) _character.Heal(heal, true);
        }
    }

    /// <summary>Reads the health of a Wight's target before the hit lands.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_Character_Damage_LifeDrain
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (attacker != null && attacker.TryGetComponent(out TWLifeDrain drain)) drain.TargetHealthBefore = __instance.GetHealth();
        }
    }
}
