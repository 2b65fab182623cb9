// Stand-in for Jotunn's CustomStatusEffect: a plugin's status effect to be registered in ObjectDB.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; set; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public override string ToString()
        {
            return StatusEffect != null ? StatusEffect.name : "(no status effect)";
        }
    }
}
