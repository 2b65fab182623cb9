namespace FennoTia.Spells
{
    /// <summary>Which spells need a focus in hand: none, the offensive archetypes, or all.</summary>
    public enum FocusRequirement
    {
        None, Offensive, All
    }
}
