namespace FennoTia.Bestiary
{
    /// <summary>What a TWHitStatus applies when its creature's attack lands.</summary>
    public enum TWHitKind
    {
        VineRoot,
        OwlbearRoot,
        MimicRoot,
        BloodDrain,
        Drain,
        Paralyze,
        Engulf,
        Grapple,
        LeechBleed
    }
}
