/*
 * Burns a character with fire in half-second ticks. OnLevelSet loads the total from Param. Each
 * update then takes an even share of it, passes it through the target's resistances and credits
 * the attacker when one is set.
 */
using System;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Ignited — the burn DoT.</summary>
    public class SE_TW_Ignited : SE_TW
    {
        private Character _attacker;
        private float _next;
        private float _remaining;

        public override void SetAttacker(Character attacker) => _attacker = attacker;

        protected override void OnLevelSet()
        {
            _remaining = Math.Max(0, Param);
            // Zero lets the first tick land on the first update.
            _next = 0f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _next -= dt;
            if (_next > 0f || _remaining <= 0f || m_character == null || m_character.IsDead())
                return;
            _next = 0.5f;
            // Example: Param 10 and ttl 5 give 10 x 0.5 / 5 = 1 per tick, ten ticks in all. The
            // cap keeps the total at Param.
            float tick = Mathf.Min(_remaining, Param * 0.5f / Mathf.Max(0.5f, m_ttl));
            _remaining -= tick;
            HitData hit = new HitData();
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_point = m_character.GetCenterPoint();
            hit.m_damage.m_fire = tick;
            if (_attacker != null) hit.SetAttacker(_attacker);
            hit.ApplyResistance(m_character.GetDamageModifiers(null), out HitData.DamageModifier mod);
            m_character.ApplyDamage(hit, false, true, mod);
        }
    }
}
