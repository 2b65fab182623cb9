namespace FennoTia.Bestiary
{
    /// <summary>
    /// Base of the creature status effects. They are added with AddStatusEffect(hash, reset, 0,
    /// seconds): the raw duration arrives in the skill level (not packed like the spells' SE_TW).
    /// A duration of 0 or less keeps the effect's own m_ttl.
    /// </summary>
    public abstract class TWTimedStatus : StatusEffect
    {
        /// <summary>Ends the effect the next time IsDone is asked.</summary>
        protected bool _dead;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Also runs on an effect that is already on: without a time reset the end time stays,
            // so a running effect is not extended.
            if (skillLevel > 0f) m_ttl = skillLevel;
            OnLevelSet();
        }

        /// <summary>Runs after every SetLevel, once m_ttl is set.</summary>
        protected virtual void OnLevelSet() { }

        public override bool IsDone() => _dead || base.IsDone();
    }
}
