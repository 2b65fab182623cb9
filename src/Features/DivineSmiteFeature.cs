using FennoTia.Core;

namespace FennoTia.Features
{
    /// <summary>Paladin Divine Smite: spends SmiteCost spell points to charge the weapon for
    /// SmiteSeconds; every melee hit on an enemy meanwhile adds radiant damage (more against undead
    /// and fiends) and staggers harder (the passives read the status).</summary>
    internal sealed class DivineSmiteFeature : ActiveBase
    {
        public override string Id => "divine_smite";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames => new[] { "Thunderstone", "SwordIron" };

        protected override string ComputeUses() => FeatureCfg.SmiteCost.Value + " SP";

        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Smite);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Smite)) { fail = "Your weapon already carries a smite."; return false; }
            int cost = FeatureCfg.SmiteCost.Value;
            if (SpellPoints.Current(p) < cost) { fail = "Divine Smite needs " + cost + " spell points."; return false; }
            if (FeatureStatus.Apply(p, FeatureStatus.H_Smite, FeatureCfg.SmiteSeconds.Value) == null) { fail = "Divine Smite is unavailable."; return false; }
            SpellPoints.TrySpend(p, cost);
            FeatureUi.Toast("Divine Smite!");
            Cool(RepeatLock);
            return true;
        }
    }
}
