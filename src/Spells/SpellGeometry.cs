using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// A spell's range and radius as a character casts it: the base values of the definition,
    /// changed by the spell unlocks the character holds (Misty Step's far step, the wider Acid
    /// Splash, Thunderwave, Sleep, Bless, Entangle and Moonbeam).
    /// </summary>
    public static class SpellGeometry
    {
        public static float Range(SpellDef s, CharacterRecord r)
        {
            if (s == null) return 0f;
            float range = s.Range;
            // The far step replaces a shorter base range; it never shortens one.
            if (s.Id == "misty_step" && SpellUnlocks.Has(r, s.Id, "far"))
                range = Mathf.Max(range, SpellTuning.Get("MistyStepUnlockRange"));
            return range;
        }

        public static float Radius(SpellDef s, CharacterRecord r)
        {
            if (s == null) return 0f;
            float radius = s.Radius;
            if (!SpellUnlocks.Has(r, s.Id, "radius")) return radius;
            switch (s.Id)
            {
                // Acid Splash and Bless get a radius of their own; a larger base radius stays.
                case "acid_splash": return Mathf.Max(radius, SpellTuning.Get("AcidUnlockRadius"));
                case "bless": return Mathf.Max(radius, SpellTuning.Get("BlessUnlockRadius"));
                case "thunderwave": return radius + SpellTuning.Get("ThunderwaveRadiusBonus");
                case "sleep": return radius + SpellTuning.Get("SleepRadiusBonus");
                case "moonbeam": return radius + SpellTuning.Get("MoonbeamRadiusBonus");
                case "entangle": return radius * SpellTuning.Get("EntangleRadiusMultiplier");
                default: return radius;
            }
        }
    }
}
