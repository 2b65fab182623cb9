namespace FennoTia.Features
{
    /// <summary>Druid Wild Growth: grows the healthy plants nearby and ripens picked bushes, for
    /// spell points (WildGrowth.Cast).</summary>
    internal sealed class WildGrowthFeature : ActiveBase
    {
        public override string Id => "wild_growth";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "BeechSeeds", "Acorn" };

        protected override string ComputeUses() => AbilityRules.GrowthCost.Value + " SP";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            bool ok = WildGrowth.Cast(p, out fail);
            if (ok) Cool(RepeatLock);
            return ok;
        }
    }
}
