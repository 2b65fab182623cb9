namespace FennoTia.Features
{
    /// <summary>A class feature or race trait as the sheet shows it. Level is the class level it
    /// comes at (0 for a race trait).</summary>
    public sealed class FeatureInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Level { get; set; }
    }
}
