namespace FennoTia.Bestiary
{
    /// <summary>What a TWRaiser raises: a wight's zombies or a necromancer's skeletons.</summary>
    public enum TWRaiseKind
    {
        WightZombie,
        NecromancerSkeleton
    }
}
