/*
 * Turns the lightning part of a hit into healing for the Shambling Mound, through the OnIncoming
 * hook of ITWDamageObserver.
 */
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>Lightning Absorption (Shambling Mound): lightning damage heals it instead of hurting.</summary>
    public sealed class TWMound : MonoBehaviour, ITWDamageObserver
    {
        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        public void OnIncoming(HitData hit)
        {
            float lightning = hit.m_damage.m_lightning;
            if (lightning <= 0f || _character == null) return;
            // Zeroed on the hit itself, so the lightning that heals is not also dealt as damage.
            hit.m_damage.m_lightning = 0f;
            _character.Heal(lightning, true);
        }

        public void OnBeforeApply(HitData hit) { }

        public void OnAfterApply(HitData hit, float healthBefore) { }
    }
}
