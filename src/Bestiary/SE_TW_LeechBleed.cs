namespace FennoTia.Bestiary
{
    /// <summary>A Giant Leech's bleed: LeechBleedPerSecond each second, past armor.</summary>
    public sealed class SE_TW_LeechBleed : TWDamageOverTime
    {
        protected override float PerSecond => SwampCfg.LeechBleedPerSecond.Value;
    }
}
