namespace FennoTia.Bestiary
{
    /// <summary>Rallied by a Bandit Captain: outgoing damage × (1 + CaptainRallyDamageBonus).</summary>
    public sealed class SE_TW_Rally : TWTimedStatus
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            hitData.m_damage.Modify(1f + Cfg.RallyDamageBonus.Value);
        }
    }
}
