namespace FennoTia.Bestiary
{
    /// <summary>
    /// A creature effect that deals damage once a second while it lasts, past armor and
    /// resistances (straight to ApplyDamage, as the game's poison does). Ticks on the owner.
    /// </summary>
    public abstract class TWDamageOverTime : TWTimedStatus
    {
        private float _tick;

        /// <summary>Damage dealt at each one-second tick.</summary>
        protected abstract float PerSecond { get; }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _tick += dt;
            if (_tick < 1f) return;
            _tick -= 1f;
            Hurt(m_character, PerSecond);
        }

        /// <summary>Deals plain damage that skips armor and resistances.</summary>
        internal static void Hurt(Character c, float amount)
        {
            if (c == null || c.IsDead() || amount <= 0f) return;
            HitData hit = new HitData();
            hit.m_damage.m_damage = amount;
            hit.m_point = c.GetCenterPoint();
            c.ApplyDamage(hit, true, false);
        }
    }
}
