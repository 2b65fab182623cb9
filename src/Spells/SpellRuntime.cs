namespace FennoTia.Spells
{
    /// <summary>What a cast leaves running on the caster's client: the Hunter's Mark (its cast,
    /// the marked creature and until when) and the Hellish Rebuke waiting for the next blow.</summary>
    internal static class SpellRuntime
    {
        public static CastCtx MarkCtx;
        public static ZDOID MarkTarget = ZDOID.None;
        /// <summary>Time.time at which the mark runs out.</summary>
        public static float MarkUntil;
        /// <summary>The Hellish Rebuke cast that answers the next creature to hit the caster.</summary>
        public static CastCtx Rebuke;

        public static void Reset()
        {
            MarkCtx = null;
            MarkTarget = ZDOID.None;
            MarkUntil = 0f;
            Rebuke = null;
        }
    }
}
