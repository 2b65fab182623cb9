namespace FennoTia.Features
{
    /// <summary>The fighting style picked with the fighting_style choice. The names match
    /// ClassData.ChoiceOptions["fighting_style"], so the stored choice parses straight into it.
    /// None: no style held or none picked.</summary>
    internal enum FightingStyle
    {
        None,
        Defense,
        GreatWeapon,
        Archery,
        Dueling,
    }
}
