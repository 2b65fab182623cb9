using FennoTia.Core;

namespace FennoTia.Features
{
    /// <summary>Barbarian Rage: for RageSeconds more melee damage and half the physical damage
    /// taken (the passives read the status). Uses per long rest grow with level.</summary>
    internal sealed class RageFeature : ActiveBase
    {
        public override string Id => "rage";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "TrophyBoar", "Mead_Rage" };

        /// <summary>Rages per rest: 2, 3 from level 3, 4 from 6, 5 from 12, 6 from 17.</summary>
        internal static int MaxUses(int level) => level >= 17 ? 6 : level >= 12 ? 5 : level >= 6 ? 4 : level >= 3 ? 3 : 2;

        protected override string ComputeUses() => Frac(Id, MaxUses(FeatureState.Level));

        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Rage);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Rage)) { fail = "You are already raging."; return false; }
            int max = MaxUses(FeatureState.Level);
            if (CharacterApi.FeatureUsesLeft(Id, max) <= 0) { fail = "Rage is used up until you take a long rest."; return false; }
            if (FeatureStatus.Apply(p, FeatureStatus.H_Rage, FeatureCfg.RageSeconds.Value) == null) { fail = "Rage is unavailable."; return false; }
            CharacterApi.TrySpendFeature(Id, max);
            FeatureUi.Toast("Rage!");
            Cool(RepeatLock);
            return true;
        }
    }
}
