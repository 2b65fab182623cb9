/*
 * A buff status effect that fixes its lifetime at cast time, then on each update overrides the
 * base timer with the time elapsed on the world clock.
 */
namespace FennoTia.Spells
{
    public sealed class SE_TW_DeathWard : SE_TW
    {
        public override bool IsBuff { get { return true; } }

        double _expires;

        protected override void OnLevelSet()
        {
            _dead = false;
            // Stretched at cast time, so a night ends on time.
            m_ttl = MageArmorRules.DurationSeconds(8f, MageArmor.DayLengthSec);
            // Zero means no world clock was read, so updates keep the base timer.
            _expires = MageArmor.TryWorldNow(out double now) ? now + m_ttl : 0;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_expires > 0 && MageArmor.TryWorldNow(out double now))
                m_time = MageArmorRules.Elapsed(m_ttl, now, _expires);
        }
    }
}
