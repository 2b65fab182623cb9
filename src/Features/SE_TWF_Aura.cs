using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Paladin Aura of Protection: its bearer takes (1 − Reduction) of the damage (Passives,
    /// incoming). On the paladin who raised it the aura lasts until lowered, and about once a
    /// second it reaches the other players within AuraRange, whose copies fade a few seconds after
    /// they leave it. The item level tells the two apart: 0 the paladin's own, 1 a copy carried
    /// to an ally, whose skill level carries the reduction.
    /// </summary>
    internal sealed class SE_TWF_Aura : StatusEffect
    {
        internal const float Pulse = 1f;
        private const float AllyLinger = 3f;

        public float Reduction;
        private bool _source;
        private float _pulseAt;
        private static readonly List<Character> Near = new List<Character>();

        public override void Setup(Character character)
        {
            base.Setup(character);
            Reduction = FeatureCfg.AuraReduction != null ? FeatureCfg.AuraReduction.Value : 0f;
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel == 0)
            {
                // Raised by this character: it holds until lowered.
                _source = true;
                m_ttl = 0f;
                return;
            }
            if (skillLevel > 0f) Reduction = Mathf.Max(Reduction, skillLevel);
            if (_source) return;
            // A copy from an ally's aura: renewed by each pulse while in range.
            ResetTime();
            m_ttl = AllyLinger;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!_source || m_character == null || m_character != Player.m_localPlayer || Time.time < _pulseAt) return;
            _pulseAt = Time.time + Pulse;
            float range = FeatureCfg.AuraRange != null ? FeatureCfg.AuraRange.Value : 0f;
            if (range <= 0f) return;
            Near.Clear();
            Character.GetCharactersInRange(m_character.transform.position, range, Near);
            foreach (Character c in Near)
            {
                if (!(c is Player ally) || ally == m_character || !Targeting.IsAlly((Player)m_character, ally)) continue;
                ally.GetSEMan().AddStatusEffect(FeatureStatus.H_Aura, true, 1, Reduction);
            }
            Near.Clear();
        }
    }
}
