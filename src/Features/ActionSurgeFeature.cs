/*
 * Runs Fighter Action Surge. TryActivate checks Begin, then an already-running surge, then the
 * uses left, before applying the timed status and spending a use; IsOn reads the same status.
 * MaxUses gives 1 below level 17 and 2 from 17 on, and feeds both the uses text and the spend.
 */
using FennoTia.Core;

namespace FennoTia.Features
{
    /// <summary>Fighter Action Surge: for SurgeSeconds weapon hits deal much more damage. Once per
    /// rest, twice from level 17.</summary>
    internal sealed class ActionSurgeFeature : ActiveBase
    {
        public override string Id => "action_surge";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "MeadStaminaMedium", "Thunderstone" };

        internal static int MaxUses(int level) => level >= 17 ? 2 : 1;

        protected override string ComputeUses() => Frac(Id, MaxUses(FeatureState.Level));

        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Surge);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Surge)) { fail = "Action Surge is already running."; return false; }
            int max = MaxUses(FeatureState.Level);
            if (CharacterApi.FeatureUsesLeft(Id, max) <= 0) { fail = "Action Surge is used up until you rest."; return false; }
            // The status is applied before the spend, so a null from Apply fails with no use
            // spent.
            if (FeatureStatus.Apply(p, FeatureStatus.H_Surge, FeatureCfg.SurgeSeconds.Value) == null) { fail = "Action Surge is unavailable."; return false; }
            CharacterApi.TrySpendFeature(Id, max);
            FeatureUi.Toast("Action Surge!");
            Cool(RepeatLock);
            return true;
        }
    }
}
