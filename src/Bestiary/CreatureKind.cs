namespace FennoTia.Bestiary
{
    /// <summary>How a creature def is built. Clone (0) is the default: a Jotunn clone of its base prefab.</summary>
    public enum CreatureKind
    {
        Clone = 0,
        Humanoid = 1,
        Mimic = 2
    }
}
