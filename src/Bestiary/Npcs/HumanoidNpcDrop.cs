namespace FennoTia.Bestiary.Npcs
{
    /// <summary>One drop line of an NPC: item prefab, amount range and chance (0-1).</summary>
    public sealed class HumanoidNpcDrop
    {
        public string Prefab;
        public int Min = 1;
        public int Max = 1;
        public float Chance = 1f;
    }
}
