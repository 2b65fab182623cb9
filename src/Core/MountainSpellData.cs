/*
 * Builds the level 4 and 5 spell definitions and appends them to a list the caller supplies. Add
 * calls Make once per spell for the shared defaults, overrides fields where a spell differs, and
 * then looks up Flame Strike by id to change its skill. That lookup relies on Flame Strike having
 * been added first; if it were missing, Find would return null and the assignment would throw.
 */
using System.Collections.Generic;

namespace FennoTia.Core;

/// <summary>Level 4-5 spells.</summary>
internal static class MountainSpellData
{
    /// <summary>
    /// Appends six entries in a fixed order and does not check for ids already in the list, so a
    /// second call adds duplicates.
    /// </summary>
    internal static void Add(List<SpellDef> spells)
    {
        // Damage is one die with points sides: 40 here gives DiceCount 1 and DiceSides 40.
        spells.Add(Make("ice_storm", "Ice Storm", 4, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Cold, 40,
            7f, 6f, false, "Hail deals 60% cold and 40% bludgeoning damage. A physical save halves damage. The ground slows enemies by 40% for {dur}. {pow}",
            "FreezeGland", "fx_iceshard_hit"));
        spells.Add(Make("wall_of_fire", "Wall of Fire", 4, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Fire, 40,
            6f, 30f, true, "Raise a 12 m wall across your aim. Enemies within 2 m of it burn every 2 s; a physical save halves each hit. Concentration. {pow}",
            "SurtlingCore", "vfx_FireballHit"));
        // Built through Make and held back so its area-attack defaults can be overwritten before
        // it is added; points 0 sets DiceSides 0.
        SpellDef ward = Make("death_ward", "Death Ward", 4, new[] { ClassId.Cleric, ClassId.Paladin }, DndDamage.Healing, 0,
            0f, 28800f, false, "Ward yourself or the ally you aim at for eight in-game hours. The next lethal hit leaves 1 HP and consumes the ward. Recasting replaces it.",
            "YmirRemains", "fx_DvergerMage_Support_start");
        ward.Archetype = SpellArchetype.AllyBuff;
        ward.Skill = SpellSkill.Faith;
        ward.Range = 20f;
        // Clears the physical save that Make sets; HalfOnSave stays true from Make.
        ward.Save = SaveType.None;
        spells.Add(ward);
        spells.Add(Make("flame_strike", "Flame Strike", 5, new[] { ClassId.Cleric }, DndDamage.Fire, 48,
            5f, 0f, false, "A pillar strikes the aimed area, dealing equal fire and radiant damage. One physical save halves both. {pow}",
            "YmirRemains", "vfx_FireballHit"));
        // Concentration true makes Make choose the Concentration archetype instead of AreaAttack.
        spells.Add(Make("wall_of_stone", "Wall of Stone", 5, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Bludgeoning, 0,
            6f, 45f, true, "Raise a temporary 12 m stone wall, 3 m high, across your aim. Blocks creatures and projectiles. Ends with concentration; never becomes a permanent building.",
            "Stone", "fx_gdking_rootspawn"));
        spells.Add(Make("arrow_volley", "Arrow Volley", 5, new[] { ClassId.Ranger }, DndDamage.Piercing, 64,
            8f, 0f, false, "Conjure a shower of arrows in the aimed area. A physical save halves the damage. Requires 5th-level Ranger magic (character level 17). {pow}",
            "ArrowSilver", "vfx_HitSparks"));
        // Flame Strike is radiant: divine skill.
        spells.Find((s) => s.Id == "flame_strike").Skill = SpellSkill.Faith;
    }

    /// <summary>
    /// Every spell starts with the Elemental skill, a physical save that halves damage, 30 m range,
    /// a 2 s cooldown and a 0.8 s cast time.
    /// </summary>
    private static SpellDef Make(string id, string name, int level, ClassId[] classes, DndDamage type, int points,
        float radius, float duration, bool concentration, string description, string icon, string fx)
    {
        return new SpellDef
        {
            Id = id, Name = name, Level = level, Classes = classes,
            Archetype = concentration ? SpellArchetype.Concentration : SpellArchetype.AreaAttack,
            Skill = SpellSkill.Elemental,
            DamageType = type, DiceCount = 1, DiceSides = points,
            Range = 30f, Radius = radius, Duration = duration,
            Concentration = concentration, Save = SaveType.Physical, HalfOnSave = true,
            Cooldown = 2f, CastTime = 0.8f,
            Vfx = fx, IconFrom = icon, Description = description,
        };
    }
}
