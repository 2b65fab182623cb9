using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Undead Fortitude (Zombie): a killing blow leaves it on 1 HP with ZombieFortitudeChance,
    /// unless the hit carried fire or spirit damage.
    /// </summary>
    public sealed class TWUndeadFortitude : MonoBehaviour, ITWDamageObserver
    {
        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        public void OnIncoming(HitData hit) { }

        /// <summary>Sees the total about to come off health, after armor and resistances.</summary>
        public void OnBeforeApply(HitData hit)
        {
            if (_character == null || _character.IsDead()) return;
            float health = _character.GetHealth();
            float damage = hit.GetTotalDamage();
            if (damage < health || hit.m_damage.m_fire > 0f || hit.m_damage.m_spirit > 0f) return;
            if (UnityEngine.Random.value >= SwampCfg.FortitudeChance.Value) return;
            // For example 40 damage on 12 health becomes 11, leaving 1 HP.
            hit.m_damage.Modify(Mathf.Max(0f, health - 1f) / damage);
        }

        public void OnAfterApply(HitData hit, float healthBefore) { }
    }
}
