using System;

namespace FennoTia.Core
{
    // The character rules enums. Names are parsed from config tables with Enum.GetValues and
    // ToString, so they must stay spelt as the tables spell them.

    /// <summary>The twelve SRD classes. Values stay below 256 (SlotTables packs them into a key).</summary>
    public enum ClassId
    {
        None, Barbarian, Bard, Cleric, Druid, Fighter, Monk, Paladin, Ranger, Rogue, Sorcerer, Warlock, Wizard
    }

    /// <summary>The ten playable races.</summary>
    public enum RaceId
    {
        None, Human, Elf, HalfElf, Dwarf, Halfling, Gnome, HalfOrc, Tiefling, Dragonborn, Goliath
    }

    /// <summary>The four abilities, in the order of RaceDef.StatBonus and CharacterRecord.BaseStats.</summary>
    public enum Stat
    {
        STR = 0, DEX = 1, CON = 2, MAG = 3
    }

    /// <summary>The 5e damage types, plus Healing for spells that heal; None, the unset value, for
    /// spells that deal no damage.</summary>
    public enum DndDamage
    {
        None, Acid, Bludgeoning, Cold, Fire, Force, Lightning, Necrotic, Piercing, Poison, Psychic, Radiant, Slashing, Thunder,
        Healing
    }

    /// <summary>How a class gets spell slots.</summary>
    public enum CasterType
    {
        None, Full, Half, Pact
    }

    /// <summary>Armour training a class has; combined with |.</summary>
    [Flags]
    public enum ArmorProf
    {
        None = 0, Light = 1, Medium = 2, Heavy = 4, Shields = 8
    }

    /// <summary>Armour grades in ascending weight; ArmorRules.Heaviest compares the ints.</summary>
    public enum ArmorCategory
    {
        None = 0, Robes = 1, Light = 2, Medium = 3, Heavy = 4
    }

    /// <summary>The skill a spell trains and scales on.</summary>
    public enum SpellSkill
    {
        Elemental, Blood, Faith
    }

    /// <summary>What a spell does and how it is aimed.</summary>
    public enum SpellArchetype
    {
        Projectile, Ray, Cone, Line, SphereAtPoint, Melee, Zone, Summon, Control,
        SelfBuff, AllyBuff, Heal, AreaHeal, Teleport, Reaction, Utility, Concentration, AreaAttack
    }

    /// <summary>The save a spell allows: none, a physical save (STR/DEX/CON) or a mental one (MAG).</summary>
    public enum SaveType
    {
        None, Physical, Mental
    }
}
