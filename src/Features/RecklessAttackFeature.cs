namespace FennoTia.Features
{
    /// <summary>Barbarian Reckless Attack: a toggle. While on (RecklessSeconds at most) melee hits
    /// deal more damage and every hit taken hurts more. Pressed again, it ends.</summary>
    internal sealed class RecklessAttackFeature : ActiveBase
    {
        public override string Id => "reckless_attack";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "AxeBronze", "TrophyBoar" };

        protected override string ComputeUses() => IsOn ? "on" : "";

        public override bool IsOn => FeatureStatus.Has(Player.m_localPlayer, FeatureStatus.H_Reckless);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (FeatureStatus.Has(p, FeatureStatus.H_Reckless))
            {
                p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Reckless);
                FeatureUi.Notify("Reckless Attack ends.");
            }
            else
            {
                if (FeatureStatus.Apply(p, FeatureStatus.H_Reckless, FeatureCfg.RecklessSeconds.Value) == null) { fail = "Reckless Attack is unavailable."; return false; }
                FeatureUi.Toast("Reckless Attack!");
            }
            Cool(RepeatLock);
            return true;
        }
    }
}
