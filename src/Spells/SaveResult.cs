namespace FennoTia.Spells
{
    /// <summary>How a target met a spell's save: no save was rolled, it saved, or it failed.</summary>
    public enum SaveResult
    {
        NoSave, Saved, Failed
    }
}
