namespace FennoTia.Features
{
    /// <summary>Session state of the features: the metamagic mode and the reservation a cast holds
    /// until it lands, and the ready times of Sneak Attack and Uncanny Dodge. Not saved.</summary>
    internal static class FeatureRuntime
    {
        /// <summary>0 Off, 1 Quickened, 2 Twinned.</summary>
        public static int MetaMode;
        public static int MetaPendingCost;
        public static string MetaPendingKind;
        public static string MetaPendingSpell;
        /// <summary>The frame the reservation was made on; -1 when none is held.</summary>
        public static int MetaPendingFrame = -1;
        public static float SneakReadyAt;
        public static float UncannyReadyAt;
    }
}
