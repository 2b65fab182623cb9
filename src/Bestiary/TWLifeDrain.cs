using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Life Drain (Wight): heals WightLifeDrainFraction of the damage its hits deal.</summary>
    public sealed class TWLifeDrain : MonoBehaviour, ITWHitLanded
    {
        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            if (_character == null || hit == null || _character.IsDead() || !_character.IsOwner()) return;
            float heal = hit.GetTotalDamage() * SwampCfg.LifeDrainFraction.Value;
            if (heal > 0f) _character.Heal(heal, true);
        }
    }
}
