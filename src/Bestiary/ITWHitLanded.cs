namespace FennoTia.Bestiary
{
    /// <summary>A creature behaviour told when its creature's attack connects with a target.</summary>
    public interface ITWHitLanded
    {
        void OnHitLanded(Character target, HitData hit);
    }
}
