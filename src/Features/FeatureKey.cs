namespace FennoTia.Features
{
    /// <summary>The key a feature tile is used with: two class keys and one racial key. The UI binds
    /// a hotkey to each (UiConfig Feature1Key, Feature2Key, RacialKey).</summary>
    public enum FeatureKey
    {
        Feature1,
        Feature2,
        Racial,
    }
}
