namespace FennoTia.Bestiary
{
    /// <summary>A Stirge's blood drain: StirgeBleedPerSecond each second, past armor.</summary>
    public sealed class SE_TW_BloodDrain : TWDamageOverTime
    {
        protected override float PerSecond => Cfg.StirgeBleedPerSecond.Value;
    }
}
