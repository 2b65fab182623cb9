using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Drained by a Specter or Wraith: each stack takes SpecterDrainPercentPerStack % of max HP,
    /// up to SpecterDrainMaxStacks stacks, until a long rest (TWDrain) or Lesser Restoration
    /// removes it. Every application adds a stack.
    /// </summary>
    public sealed class SE_TW_Drained : TWTimedStatus
    {
        public int Stacks;

        protected override void OnLevelSet()
        {
            // No time limit: the stacks last until the effect is removed.
            m_ttl = 0f;
            Stacks = Mathf.Clamp(Stacks + 1, 1, Cfg.DrainMaxStacks.Value);
        }

        /// <summary>The max-HP multiplier of the stacks, e.g. 0.7 for 3 stacks of 10 %.</summary>
        public float HealthFactor => Mathf.Clamp01(1f - Stacks * Cfg.DrainPercentPerStack.Value / 100f);

        public override string GetTooltipString()
        {
            return m_tooltip + " (" + Stacks + "/" + Cfg.DrainMaxStacks.Value + ", -" +
                   Mathf.RoundToInt((1f - HealthFactor) * 100f) + "% max HP)";
        }
    }
}
