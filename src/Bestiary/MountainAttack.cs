namespace FennoTia.Bestiary
{
    /// <summary>
    /// The kind of a boss area attack. Stored as an int in the ZDO and carried in a hit's item
    /// level as BossConfig.Marker + kind, so the values stay in 0..5; Frost must stay 3.
    /// </summary>
    public enum MountainAttack
    {
        Lightning = 0,
        Roots = 1,
        Rot = 2,
        Frost = 3,
        Wing = 4
    }
}
