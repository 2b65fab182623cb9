namespace FennoTia.Core
{
    /// <summary>One spell's definition. Fields stay settable: MountainSpellData adjusts defs after
    /// building them, and SpellText rewrites Description with the composed text.</summary>
    public class SpellDef
    {
        /// <summary>Snake_case key, e.g. fire_bolt.</summary>
        public string Id;
        public string Name;
        /// <summary>0 for a cantrip, else the spell level.</summary>
        public int Level;
        /// <summary>The classes whose spell list holds it.</summary>
        public ClassId[] Classes = new ClassId[0];
        public SpellArchetype Archetype;
        public SpellSkill Skill;
        /// <summary>Healing marks a spell that heals.</summary>
        public DndDamage DamageType;
        /// <summary>The 5e dice; their points (count x sides) set the spell's value. Both above 0
        /// means the spell has a damage or healing value.</summary>
        public int DiceCount, DiceSides;
        /// <summary>Base range and radius in metres, before class mechanics and unlocks.</summary>
        public float Range, Radius;
        /// <summary>Base seconds, before the skill's duration factor.</summary>
        public float Duration;
        public bool Concentration;
        public SaveType Save;
        /// <summary>A successful save halves the damage instead of avoiding it.</summary>
        public bool HalfOnSave;
        /// <summary>Own cooldown and cast time in seconds, before the config scales.</summary>
        public float Cooldown, CastTime;
        /// <summary>The game prefab of the spell's visual effect.</summary>
        public string Vfx;
        /// <summary>The game item (or status effect) whose icon the spell shows.</summary>
        public string IconFrom;
        /// <summary>Prose with {pow} {heal} {pool} {dur} {root} {rad} {rng} placeholders, composed
        /// into the shown text by SpellText.</summary>
        public string Description;
    }
}
