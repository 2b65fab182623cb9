namespace FennoTia.Bestiary
{
    /// <summary>A hidden marker: the character cannot be paralysed again while it lasts.</summary>
    public sealed class SE_TW_ParalyzeImmune : TWTimedStatus
    {
    }
}
