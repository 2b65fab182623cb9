namespace FennoTia.Spells
{
    /// <summary>What the impact timing rules need from one particle system of an effect prefab,
    /// captured so ImpactRules stays free of Unity objects.</summary>
    public sealed class ParticleDesc
    {
        public bool RendererEnabled;
        public float StartDelay;
        public bool Looping;
        public bool EmissionEnabled;
        public float RateOverTime;
        public int MaxParticles;
        /// <summary>Burst times and particle counts, index for index; empty when it has none.</summary>
        public float[] BurstTimes;
        public float[] BurstCounts;
    }
}
