namespace FennoTia.Bestiary
{
    /// <summary>A creature behaviour that modifies its creature's outgoing hits.</summary>
    public interface ITWOutgoing
    {
        void OnOutgoing(HitData hit);
    }
}
