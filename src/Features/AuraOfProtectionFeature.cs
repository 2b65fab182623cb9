/*
 * Toggles the Paladin's aura. A key press that passes Begin's checks either removes the aura
 * status from the player or applies it without a time limit, and the tile's on state is read back
 * from that status.
 */
namespace FennoTia.Features
{
    /// <summary>Paladin Aura of Protection: raised, it stays until lowered with the same key; the
    /// paladin and the players near them take less damage (SE_TWF_Aura).</summary>
    internal sealed class AuraOfProtectionFeature : ActiveBase
    {
        public override string Id => "aura_of_protection";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "ShieldBanded", "ShieldBronzeBuckler" };

        protected override string ComputeUses() => IsOn ? "on" : "off";

        /// <summary>
        /// Counts as raised only when the aura has no countdown (m_ttl of 0 or less). This matches
        /// the untimed aura that TryActivate applies.
        /// </summary>
        public override bool IsOn => FeatureStatus.Get<SE_TWF_Aura>(Player.m_localPlayer, FeatureStatus.H_Aura) is SE_TWF_Aura a && a.m_ttl <= 0f;

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            if (IsOn)
            {
                p.GetSEMan().RemoveStatusEffect(FeatureStatus.H_Aura);
                FeatureUi.Notify("Aura of Protection lowered.");
            }
            else
            {
                if (FeatureStatus.Apply(p, FeatureStatus.H_Aura, 0f) == null) { fail = "Aura of Protection is unavailable."; return false; }
                FeatureUi.Toast("Aura of Protection");
            }
            // The short lock follows both raising and lowering, so one press cannot flip the aura
            // back at once.
            Cool(RepeatLock);
            return true;
        }
    }
}
