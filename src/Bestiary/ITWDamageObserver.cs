namespace FennoTia.Bestiary
{
    /// <summary>
    /// A creature behaviour that sees the damage its creature takes: the incoming hit, the hit
    /// just before it is applied, and the hit after it is applied with the health before it.
    /// </summary>
    public interface ITWDamageObserver
    {
        void OnIncoming(HitData hit);
        void OnBeforeApply(HitData hit);
        void OnAfterApply(HitData hit, float healthBefore);
    }
}
