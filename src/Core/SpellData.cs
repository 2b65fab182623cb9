/*
 * Builds the spell table once, in the static constructor. Core() returns the level 0-3 defs in a
 * list, MountainSpellData.Add receives that same list, and the result is frozen into All and
 * indexed by id in ById. Find is the lookup path and returns null for a null or unknown id. Each
 * def is filled by an object initializer whose Classes array comes from Arcane or Of, so every
 * call gives a fresh array. SpellText.Init is the constructor's last step, so every def, including
 * any added by MountainSpellData, is in All before text is composed.
 */
using System;
using System.Collections.Generic;

namespace FennoTia.Core
{
    /// <summary>
    /// Every spell the plug-in casts: the 44 of levels 0-3 built here, then the level 4-5 spells
    /// of MountainSpellData. Values follow the SRD 5e spells: dice as dice points (count x sides),
    /// ranges and radii from feet to metres (60 ft reads 20 m, 90 ft 25 m, 120 ft and more 30 m),
    /// durations as the spells' status effects last. Built once, on first use; the descriptions
    /// are then composed by SpellText.Init exactly once.
    /// </summary>
    public static class SpellData
    {
        /// <summary>
        /// Holds the defs in build order: the Core() entries as listed below, then whatever
        /// MountainSpellData.Add put in the list. Readonly only stops the field being reassigned;
        /// the array's slots can still be written.
        /// </summary>
        public static readonly SpellDef[] All;

        /// <summary>
        /// An index over All holding the same SpellDef objects, so a def reached through Find is
        /// the very object stored in All.
        /// </summary>
        private static readonly Dictionary<string, SpellDef> ById;

        /// <summary>
        /// Runs once, before the first access to any SpellData member, so All and ById are complete
        /// before any caller can read them.
        /// </summary>
        static SpellData()
        {
            // Core() comes first, so the level 0-3 defs sit at the front of All in the order they
            // are added below.
            List<SpellDef> list = Core();
            // Receives the same list and must run before ToArray; anything it adds after that
            // point would be missing from All, ById and SpellText.Init.
            MountainSpellData.Add(list);
            All = list.ToArray();
            // Ordinal comparison is case-sensitive and culture-independent: "fire_bolt" finds its
            // def, "Fire_Bolt" finds nothing.
            ById = new Dictionary<string, SpellDef>(StringComparer.Ordinal);
            foreach (SpellDef s in All)
            {
                // The indexer does not throw on a repeated id the way Dictionary.Add would. A
                // later def with the same Id replaces the earlier one here, so Find returns the
                // later one while All still holds both.
                ById[s.Id] = s;
            }
            // Stores each def's prose and composes its text. Run here and nowhere else: a second
            // run would store composed text as prose (SpellText.Refresh recomposes from the prose).
            SpellText.Init(All);
        }

        /// <summary>The spell with this id, or null.</summary>
        public static SpellDef Find(string id)
        {
            SpellDef s;
            // TryGetValue throws on a null key, so the null check comes first; an unknown id
            // leaves s at its default and the ternary returns null.
            return id != null && ById.TryGetValue(id, out s) ? s : null;
        }

        // A fresh array per def, so no two defs share one.
        private static ClassId[] Arcane => new[] { ClassId.Sorcerer, ClassId.Wizard };

        /// <summary>
        /// params hands back the array built at each call site, so every Of(...) below makes a new
        /// array, just as Arcane does. Of() with no arguments gives an empty array.
        /// </summary>
        private static ClassId[] Of(params ClassId[] classes)
        {
            return classes;
        }

        /// <summary>
        /// Timings rise with level. Most attack cantrips use a 1.5 s cooldown, 1st-level spells 1
        /// s, 2nd 1.5 s and 3rd 2 s. Most cast times run 0.4, 0.6, 0.7 and 0.8 s; summons and
        /// Revivify take 1.2 s, and the 0 s entries cast at once.
        /// </summary>
        private static List<SpellDef> Core()
        {
            // Dice read as points, count times sides: Fire Bolt 1 x 10 is 10, Magic Missile 1 x 5
            // is 5 a dart, Scorching Ray 2 x 6 is 12 a ray, and Fireball 8 x 6 is 48, halved to 24
            // on a save because its HalfOnSave is true.
            var l = new List<SpellDef>();

            // ---- cantrips: the seven attack cantrips share one recovery pool ----------------
            l.Add(new SpellDef
            {
                Id = "fire_bolt", Name = "Fire Bolt", Level = 0, Classes = Arcane,
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 1, DiceSides = 10, Range = 30f,
                Cooldown = 1.5f, CastTime = 0.4f, Vfx = "vfx_FireballHit", IconFrom = "Torch",
                Description = "Hurl a mote of fire at the creature you aim at. {pow}"
            });
            // A Ray like Sacred Flame but with no Save set, only a 2 s Duration for its slow; 1 x
            // 8 is 8 points.
            l.Add(new SpellDef
            {
                Id = "ray_of_frost", Name = "Ray of Frost", Level = 0, Classes = Arcane,
                Archetype = SpellArchetype.Ray, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Cold, DiceCount = 1, DiceSides = 8, Range = 20f, Duration = 2f,
                Cooldown = 1.5f, CastTime = 0.4f, Vfx = "fx_iceshard_hit", IconFrom = "ArrowFrost",
                Description = "A frigid beam strikes the first enemy in its path and slows it for {dur}. {pow}"
            });
            // Range 2.5 with the Melee archetype is a reach, the same value Vampiric Touch uses.
            // Its 0.3 s cast is the quickest of the attack cantrips.
            l.Add(new SpellDef
            {
                Id = "shocking_grasp", Name = "Shocking Grasp", Level = 0, Classes = Arcane,
                Archetype = SpellArchetype.Melee, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 1, DiceSides = 8, Range = 2.5f,
                Cooldown = 1.5f, CastTime = 0.3f, Vfx = "fx_lightningweapon_hit", IconFrom = "Thunderstone",
                Description = "Lightning leaps from your hand into a creature within reach, pushing it back and staggering it. {pow}"
            });
            // Radius 1.5 around the aimed point. HalfOnSave false means a passed physical save
            // avoids all 1 x 6 = 6 points, where Burning Hands keeps half.
            l.Add(new SpellDef
            {
                Id = "acid_splash", Name = "Acid Splash", Level = 0, Classes = Arcane,
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Acid, DiceCount = 1, DiceSides = 6, Range = 20f, Radius = 1.5f,
                Save = SaveType.Physical, HalfOnSave = false,
                Cooldown = 1.5f, CastTime = 0.4f, Vfx = "fx_BonemawSerpent_poisonbreath", IconFrom = "Ooze",
                Description = "A bubble of acid bursts on the aimed creature and everything within {rad} of it. A physical save avoids the damage; a hit corrodes armor. {pow}"
            });
            // A Ray like Ray of Frost, but with a physical Save and HalfOnSave false, so its 1 x 8
            // = 8 points land all or nothing.
            l.Add(new SpellDef
            {
                Id = "sacred_flame", Name = "Sacred Flame", Level = 0, Classes = Of(ClassId.Cleric),
                Archetype = SpellArchetype.Ray, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 1, DiceSides = 8, Range = 20f,
                Save = SaveType.Physical, HalfOnSave = false,
                Cooldown = 1.5f, CastTime = 0.4f, Vfx = "fx_guardstone_activate", IconFrom = "Wisp",
                Description = "Radiant flame descends on the creature under your crosshair. A physical save avoids it. {pow}"
            });
            // Same 1 x 10 = 10 Force points and 30 m range as Fire Bolt, but Cooldown 2 rather
            // than 1.5. No field set here holds the beam count, so {pow} stands for one beam.
            l.Add(new SpellDef
            {
                Id = "eldritch_blast", Name = "Eldritch Blast", Level = 0, Classes = Of(ClassId.Warlock),
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 10, Range = 30f,
                Cooldown = 2f, CastTime = 0.4f, Vfx = "vfx_ghost_hit", IconFrom = "Eitr",
                Description = "Beams of crackling energy streak toward your aim, one more beam at character levels 5, 11 and 17. {pow} per beam."
            });
            // SphereAtPoint with no Radius set, aimed at one creature: 1 x 4 = 4 points against a
            // Mental save. Duration 6 spans the weakened damage, and Cooldown 3 is twice the usual
            // cantrip cooldown.
            l.Add(new SpellDef
            {
                Id = "vicious_mockery", Name = "Vicious Mockery", Level = 0, Classes = Of(ClassId.Bard),
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Psychic, DiceCount = 1, DiceSides = 4, Range = 20f, Duration = 6f,
                Save = SaveType.Mental, HalfOnSave = false,
                Cooldown = 3f, CastTime = 0.4f, Vfx = "vfx_ghost_hit", IconFrom = "Tankard",
                Description = "A string of insults laced with magic wounds the creature you aim at. Unless it makes a MAG save, it deals less damage for {dur}. {pow}"
            });

            // ---- utility cantrips --------------------------------------------------------
            l.Add(new SpellDef
            {
                Id = "shillelagh", Name = "Shillelagh", Level = 0, Classes = Of(ClassId.Druid),
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Bludgeoning, DiceCount = 1, DiceSides = 8, Duration = 60f,
                Cooldown = 10f, CastTime = 0.3f, Vfx = "fx_greenroots_projectile_hit", IconFrom = "Club",
                Description = "For {dur} your Club strikes with nature's power, adding {pow} damage to each hit and using MAG."
            });
            // Four classes in one Of call, so it never shares Arcane's array even though two
            // classes match. No dice or DamageType; its Duration is the longest in Core() after
            // Mage Armor's.
            l.Add(new SpellDef
            {
                Id = "light", Name = "Light", Level = 0, Classes = Of(ClassId.Bard, ClassId.Cleric, ClassId.Sorcerer, ClassId.Wizard),
                Archetype = SpellArchetype.Utility, Skill = SpellSkill.Elemental, Duration = 3600f,
                Cooldown = 2f, CastTime = 0.4f, Vfx = "fx_guardstone_activate", IconFrom = "Lantern",
                Description = "A glowing orb follows you for {dur}. Cast it again to put it out."
            });

            // ---- 1st level ---------------------------------------------------------------
            l.Add(new SpellDef
            {
                // 1d4+1 per dart: five points.
                Id = "magic_missile", Name = "Magic Missile", Level = 1, Classes = Arcane,
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 5, Range = 30f,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_lightningstaffprojectile_hit", IconFrom = "Crystal",
                Description = "Three glowing darts home in on the creature you aim at; each dart deals {pow}."
            });
            // A Cone whose Range 5 is its length. 3 x 6 = 18 points, leaving 9 on a passed
            // physical save.
            l.Add(new SpellDef
            {
                Id = "burning_hands", Name = "Burning Hands", Level = 1, Classes = Arcane,
                Archetype = SpellArchetype.Cone, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 3, DiceSides = 6, Range = 5f,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_fenring_flames", IconFrom = "Coal",
                Description = "A thin sheet of flame fans out {rng} in front of you. A physical save halves the damage. {pow}"
            });
            // Sets no dice, Range or Duration: the barrier ends when its budget is spent, not
            // after a time set here.
            l.Add(new SpellDef
            {
                // A reaction: instant. Its block budget comes from ShieldBlockPower and the tier.
                Id = "shield", Name = "Shield", Level = 1, Classes = Arcane,
                Archetype = SpellArchetype.Reaction, Skill = SpellSkill.Blood,
                Cooldown = 1f, CastTime = 0f, Vfx = "fx_shield_start", IconFrom = "StaffShield",
                Description = "An invisible barrier of force absorbs the next hits against you until its strength is spent."
            });
            // Sets a Radius of 5 but no Range, and its prose centres the wave on the caster; 2 x 8
            // = 16 points, 8 on a passed save.
            l.Add(new SpellDef
            {
                Id = "thunderwave", Name = "Thunderwave", Level = 1, Classes = Of(ClassId.Bard, ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard),
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Thunder, DiceCount = 2, DiceSides = 8, Radius = 5f,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_chainlightning_hit", IconFrom = "HardAntler",
                Description = "A wave of thunder bursts from you and hurls back every enemy within {rad}. A physical save halves the damage. {pow}"
            });
            // Range 25 bounds the aim point and Radius 7, the same as Fireball's, bounds the area
            // around it; Duration 20 is the slumber.
            l.Add(new SpellDef
            {
                // Five eight-sided dice: a pool of 40 points. No save; the pool decides.
                Id = "sleep", Name = "Sleep", Level = 1, Classes = Of(ClassId.Bard, ClassId.Sorcerer, ClassId.Wizard),
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood,
                DiceCount = 5, DiceSides = 8, Range = 25f, Radius = 7f, Duration = 20f,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "vfx_Smoked", IconFrom = "Dandelion",
                Description = "A magical slumber falls on the weakest creatures within {rad} of your aim, up to {pool} HP of them, for {dur}. Undead and bosses do not sleep."
            });
            // DamageType is Healing rather than a damage type; 1 x 8 = 8 points, and Range 20
            // reaches an aimed ally.
            l.Add(new SpellDef
            {
                // Healing Word is merged into it. 1d8 plus the MAG modifier.
                Id = "cure_wounds", Name = "Cure Wounds", Level = 1, Classes = Of(ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Paladin, ClassId.Ranger),
                Archetype = SpellArchetype.Heal, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Healing, DiceCount = 1, DiceSides = 8, Range = 20f,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "vfx_Potion_health_medium", IconFrom = "MeadHealthMinor",
                Description = "Touch the ally under your crosshair, or yourself, to heal {heal}. A downed ally gets back up."
            });
            // An area buff: Radius 10 around the caster and no Range, unlike Shield of Faith,
            // which aims one target at Range 20. Every 60 s ally buff in Core() sets
            // Concentration.
            l.Add(new SpellDef
            {
                Id = "bless", Name = "Bless", Level = 1, Classes = Of(ClassId.Cleric, ClassId.Paladin),
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Faith,
                Radius = 10f, Duration = 60f, Concentration = true,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_DvergerMage_Support_start", IconFrom = "Amber",
                Description = "You and every ally within {rad} deal more damage for {dur}."
            });
            // 4 x 6 = 24 points, the largest 1st-level dice here; Duration 6 is the window for the
            // extra damage on the next hit.
            l.Add(new SpellDef
            {
                Id = "guiding_bolt", Name = "Guiding Bolt", Level = 1, Classes = Of(ClassId.Cleric),
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 4, DiceSides = 6, Range = 30f, Duration = 6f,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_lightningstaffprojectile_hit", IconFrom = "Ruby",
                Description = "A flash of light streaks toward a creature; for {dur} the next hit against it deals extra damage. {pow}"
            });
            // Range 20 is the reach to an aimed ally; its prose falls back to the caster.
            l.Add(new SpellDef
            {
                Id = "shield_of_faith", Name = "Shield of Faith", Level = 1, Classes = Of(ClassId.Cleric, ClassId.Paladin),
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Faith,
                Range = 20f, Duration = 60f, Concentration = true,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_shield_start", IconFrom = "ShieldBronzeBuckler",
                Description = "A shimmering field surrounds the ally you aim at, or yourself, and lessens the damage taken for {dur}."
            });
            // A Zone with no damage dice: Radius 6 around the aimed point and Duration 30 for the
            // zone. HalfOnSave false has no damage to halve.
            l.Add(new SpellDef
            {
                // Spike Growth is merged into it. The save is rolled on entering the zone.
                Id = "entangle", Name = "Entangle", Level = 1, Classes = Of(ClassId.Druid, ClassId.Ranger),
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Elemental,
                Range = 25f, Radius = 6f, Duration = 30f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = false,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_gdking_rootspawn", IconFrom = "Root",
                Description = "Grasping weeds and vines sprout within {rad} of your aim for {dur}. Enemies that fail a physical save are restrained for {root}."
            });
            // Sets no Range, Duration or dice, so its prose carries no placeholder; the healing
            // per berry is held nowhere in this def.
            l.Add(new SpellDef
            {
                Id = "goodberry", Name = "Goodberry", Level = 1, Classes = Of(ClassId.Druid, ClassId.Ranger),
                Archetype = SpellArchetype.Utility, Skill = SpellSkill.Elemental,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_greenroots_projectile_hit", IconFrom = "Blueberries",
                Description = "Create a handful of magical berries; each one eaten heals you over a few seconds."
            });
            // 1 x 6 = 6 extra Force points per hit. It is a Control archetype despite the damage,
            // with a 0 s cast and Duration 60 under concentration.
            l.Add(new SpellDef
            {
                // A bonus action; recast for free while concentrating to move the mark.
                Id = "hunters_mark", Name = "Hunter's Mark", Level = 1, Classes = Of(ClassId.Ranger),
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 6, Range = 25f, Duration = 60f, Concentration = true,
                Cooldown = 1f, CastTime = 0f, Vfx = "vfx_HitSparks", IconFrom = "TrophyDeer",
                Description = "Mark the creature you aim at as your quarry for {dur}: each of your hits on it deals {pow} more. Recast to move the mark."
            });
            // 2 x 10 = 20 points, 10 on a passed physical save; a Reaction with a 0 s cast, like
            // Shield.
            l.Add(new SpellDef
            {
                // A reaction; the Tiefling's Infernal Legacy casts it too.
                Id = "hellish_rebuke", Name = "Hellish Rebuke", Level = 1, Classes = Of(ClassId.Warlock),
                Archetype = SpellArchetype.Reaction, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Fire, DiceCount = 2, DiceSides = 10,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 1f, CastTime = 0f, Vfx = "vfx_FireballHit", IconFrom = "TrophySurtling",
                Description = "For a few seconds, the next creature that hits you is engulfed in hellish flames. A physical save halves the damage. {pow}"
            });
            // No dice or Range; its Duration is the longest in Core().
            l.Add(new SpellDef
            {
                // Its text comes from MageArmor; SpellText leaves this prose as it is.
                Id = "mage_armor", Name = "Mage Armor", Level = 1, Classes = Arcane,
                Archetype = SpellArchetype.SelfBuff, Skill = SpellSkill.Blood, Duration = 28800f,
                Cooldown = 1f, CastTime = 0.6f, Vfx = "fx_DvergerMage_Support_start", IconFrom = "HelmetDrake",
                Description = "Conjured force guards you: while you wear robes, leather or no armor, your armor counts as at least the magical minimum for your progression. Lasts eight in-game hours."
            });

            // ---- 2nd level ---------------------------------------------------------------
            l.Add(new SpellDef
            {
                Id = "scorching_ray", Name = "Scorching Ray", Level = 2, Classes = Arcane,
                Archetype = SpellArchetype.Projectile, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 2, DiceSides = 6, Range = 30f,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "vfx_FireballHit", IconFrom = "ArrowFire",
                Description = "Three rays of fire streak toward your aim; each ray deals {pow}."
            });
            // Range 10 caps the teleport distance toward the aim.
            l.Add(new SpellDef
            {
                // A bonus action: instant.
                Id = "misty_step", Name = "Misty Step", Level = 2, Classes = Of(ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.Teleport, Skill = SpellSkill.Blood, Range = 10f,
                Cooldown = 1.5f, CastTime = 0f, Vfx = "vfx_Smoked", IconFrom = "Demister",
                Description = "Briefly wrapped in silvery mist, you teleport up to {rng} toward your aim."
            });
            // A Mental save with no dice, so a passed save avoids the paralysis outright; Duration
            // 10 is how long it holds.
            l.Add(new SpellDef
            {
                Id = "hold_person", Name = "Hold Person", Level = 2, Classes = Of(ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood,
                Range = 20f, Duration = 10f, Concentration = true,
                Save = SaveType.Mental, HalfOnSave = false,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "vfx_ghost_hit", IconFrom = "Chain",
                Description = "The humanoid you aim at is paralysed for {dur} unless it makes a MAG save."
            });
            // 1 x 8 = 8 Force points a strike. Unlike Moonbeam and the other 30 s zones, it does
            // not set Concentration.
            l.Add(new SpellDef
            {
                // A bonus action. Its range is the reach around you in which the weapon strikes.
                Id = "spiritual_weapon", Name = "Spiritual Weapon", Level = 2, Classes = Of(ClassId.Cleric),
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Force, DiceCount = 1, DiceSides = 8, Range = 12f, Duration = 30f,
                Cooldown = 1.5f, CastTime = 0f, Vfx = "vfx_HitSparks", IconFrom = "MaceIron",
                Description = "A floating spectral weapon fights beside you for {dur}, striking the nearest enemy within {rng} every few seconds for {pow}."
            });
            // 2 x 10 = 20 points a pulse, 10 on a passed save. Range 30 picks the creature, and
            // Radius 2 is the splash around it.
            l.Add(new SpellDef
            {
                Id = "moonbeam", Name = "Moonbeam", Level = 2, Classes = Of(ClassId.Druid),
                Archetype = SpellArchetype.Zone, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Radiant, DiceCount = 2, DiceSides = 10, Range = 30f, Radius = 2f, Duration = 30f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "fx_guardstone_activate", IconFrom = "Silver",
                Description = "A beam of pale light follows the creature you aim at for {dur}, searing it and every enemy within {rad} of it every few seconds. A physical save halves each hit. {pow}"
            });
            // No dice; Range 20 reaches the aimed ally, with the caster as the fallback.
            l.Add(new SpellDef
            {
                Id = "invisibility", Name = "Invisibility", Level = 2, Classes = Of(ClassId.Bard, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Blood,
                Range = 20f, Duration = 60f, Concentration = true,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "vfx_Smoked", IconFrom = "Ectoplasm",
                Description = "The ally you aim at, or yourself, turns invisible for {dur}: monsters cannot see them until they attack or cast."
            });
            // Duration 600, ten times the 60 s of the other concentration buffs.
            l.Add(new SpellDef
            {
                Id = "barkskin", Name = "Barkskin", Level = 2, Classes = Of(ClassId.Druid, ClassId.Ranger),
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Elemental,
                Range = 20f, Duration = 600f, Concentration = true,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "fx_greenroots_projectile_hit", IconFrom = "ElderBark",
                Description = "The ally you aim at, or yourself, gets skin as hard as bark and takes less damage for {dur}."
            });
            // No Duration is set, as the effect runs to the long rest; Range 10 limits which
            // players count as nearest.
            l.Add(new SpellDef
            {
                // Lasts until the next long rest; the extra health comes from AidMaximumHealth.
                Id = "aid", Name = "Aid", Level = 2, Classes = Of(ClassId.Cleric, ClassId.Paladin),
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Faith, Range = 10f,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "vfx_HealthUpgrade", IconFrom = "MeadHealthMedium",
                Description = "The nearest players within {rng}, you among them, gain extra maximum health until the next long rest."
            });
            // A Heal with no dice and no Healing type, unlike Cure Wounds: it removes effects
            // rather than restoring health.
            l.Add(new SpellDef
            {
                Id = "lesser_restoration", Name = "Lesser Restoration", Level = 2, Classes = Of(ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Paladin, ClassId.Ranger),
                Archetype = SpellArchetype.Heal, Skill = SpellSkill.Faith, Range = 20f,
                Cooldown = 1.5f, CastTime = 0.7f, Vfx = "vfx_Potion_stamina_medium", IconFrom = "MeadStaminaMinor",
                Description = "Cleanse poison, burning, frost and withering from the ally you aim at, or yourself."
            });

            // ---- 3rd level ---------------------------------------------------------------
            l.Add(new SpellDef
            {
                Id = "fireball", Name = "Fireball", Level = 3, Classes = Arcane,
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Fire, DiceCount = 8, DiceSides = 6, Range = 30f, Radius = 7f,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "vfx_FireballHit", IconFrom = "StaffFireball",
                Description = "A bright streak flashes to the point you aim at and bursts into flame, engulfing everything within {rad}. A physical save halves the damage. {pow}"
            });
            // Same 8 x 6 = 48 points and save as Fireball, but shaped as a Line whose Range 30 is
            // its length.
            l.Add(new SpellDef
            {
                // Radius is the half-width of the line.
                Id = "lightning_bolt", Name = "Lightning Bolt", Level = 3, Classes = Arcane,
                Archetype = SpellArchetype.Line, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 8, DiceSides = 6, Range = 30f, Radius = 1f,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "fx_chainlightning_hit", IconFrom = "TrophyEikthyr",
                Description = "A stroke of lightning runs {rng} from your hand, striking every enemy on its line. A physical save halves the damage. {pow}"
            });
            // No dice, DamageType or Range are set here.
            l.Add(new SpellDef
            {
                // Summoned guardians: their power and health come from the Guardian* entries.
                Id = "spirit_guardians", Name = "Spirit Guardians", Level = 3, Classes = Of(ClassId.Cleric),
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Faith,
                Duration = 60f, Concentration = true,
                Cooldown = 2f, CastTime = 1.2f, Vfx = "fx_guardstone_activate", IconFrom = "ShieldBanded",
                Description = "Spirits in golden armor appear and fight at your side for {dur}, striking with fire and radiance."
            });
            // 3 x 10 = 30 points a strike, 15 on a passed save; Duration 60 under concentration is
            // the span of the free recasts.
            l.Add(new SpellDef
            {
                Id = "call_lightning", Name = "Call Lightning", Level = 3, Classes = Of(ClassId.Druid),
                Archetype = SpellArchetype.SphereAtPoint, Skill = SpellSkill.Elemental,
                DamageType = DndDamage.Lightning, DiceCount = 3, DiceSides = 10, Range = 30f, Radius = 3f, Duration = 60f, Concentration = true,
                Save = SaveType.Physical, HalfOnSave = true,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "fx_chainlightning_hit", IconFrom = "StaffLightning",
                Description = "A storm cloud strikes your aim with lightning, hitting every enemy within {rad}, harder in the rain. Recast for free while you concentrate. A physical save halves the damage. {pow}"
            });
            // Seven classes, the widest list in Core(); a 0 s cast, and Duration 6 for the
            // silence.
            l.Add(new SpellDef
            {
                // Dispel Magic is merged into it, so every class that had either keeps it.
                Id = "counterspell", Name = "Counterspell", Level = 3, Classes = Of(ClassId.Bard, ClassId.Cleric, ClassId.Druid, ClassId.Paladin, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.Control, Skill = SpellSkill.Blood, Range = 20f, Duration = 6f,
                Cooldown = 2f, CastTime = 0f, Vfx = "vfx_ghost_hit", IconFrom = "BlackCore",
                Description = "Interrupt the enemy you aim at, or the nearest one: it is silenced for {dur} and its magical effects end."
            });
            // Takes the shared Arcane array, Sorcerer and Wizard only, though its prose aims at
            // allies.
            l.Add(new SpellDef
            {
                Id = "haste", Name = "Haste", Level = 3, Classes = Arcane,
                Archetype = SpellArchetype.AllyBuff, Skill = SpellSkill.Blood,
                Range = 20f, Duration = 60f, Concentration = true,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "fx_DvergerMage_Support_start", IconFrom = "Feathers",
                Description = "The ally you aim at, or yourself, moves and attacks faster and regains stamina sooner for {dur}. A brief lethargy follows."
            });
            // 1 x 4 = 4 points per ally before the modifier. Radius 15 is the widest here, and no
            // field holds the six-ally cap its prose names.
            l.Add(new SpellDef
            {
                // A bonus action. 1d4 plus the MAG modifier for each ally.
                Id = "mass_healing_word", Name = "Mass Healing Word", Level = 3, Classes = Of(ClassId.Bard, ClassId.Cleric),
                Archetype = SpellArchetype.AreaHeal, Skill = SpellSkill.Faith,
                DamageType = DndDamage.Healing, DiceCount = 1, DiceSides = 4, Radius = 15f,
                Cooldown = 2f, CastTime = 0f, Vfx = "vfx_HealthUpgrade", IconFrom = "MeadHealthMajor",
                Description = "Words of restoration reach up to six allies within {rad}, you among them, and they heal {heal}."
            });
            // Its 1.2 s cast matches the summons, slower than the other 3rd-level spells.
            l.Add(new SpellDef
            {
                // The range is the reach to the tombstone.
                Id = "revivify", Name = "Revivify", Level = 3, Classes = Of(ClassId.Cleric, ClassId.Paladin),
                Archetype = SpellArchetype.Utility, Skill = SpellSkill.Faith, Range = 4f,
                Cooldown = 2f, CastTime = 1.2f, Vfx = "vfx_HealthUpgrade", IconFrom = "DragonTear",
                Description = "Touch the tombstone of an ally who fell a short while ago, within {rng}, to bring them back to life."
            });
            // Duration 120 is the longest of the summons; no field here holds the count of two
            // wolves.
            l.Add(new SpellDef
            {
                Id = "conjure_animals", Name = "Conjure Animals", Level = 3, Classes = Of(ClassId.Druid, ClassId.Ranger),
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Blood,
                Duration = 120f, Concentration = true,
                Cooldown = 2f, CastTime = 1.2f, Vfx = "fx_greenroots_projectile_hit", IconFrom = "TrophyWolf",
                Description = "Two spirit wolves answer your call and fight for you for {dur}."
            });
            // No Duration is set: per its prose, skeletons stay until the limit retires the
            // oldest.
            l.Add(new SpellDef
            {
                Id = "animate_dead", Name = "Animate Dead", Level = 3, Classes = Of(ClassId.Cleric, ClassId.Wizard),
                Archetype = SpellArchetype.Summon, Skill = SpellSkill.Blood,
                Cooldown = 2f, CastTime = 1.2f, Vfx = "vfx_ghost_hit", IconFrom = "StaffSkeleton",
                Description = "Raise a skeleton that serves you; each cast adds one more, and past the limit the oldest crumbles."
            });
            // A Cone like Burning Hands but 10 long and without dice; Duration 10 is the flight
            // after a failed Mental save.
            l.Add(new SpellDef
            {
                Id = "fear", Name = "Fear", Level = 3, Classes = Of(ClassId.Bard, ClassId.Sorcerer, ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.Cone, Skill = SpellSkill.Blood,
                Range = 10f, Duration = 10f, Concentration = true,
                Save = SaveType.Mental, HalfOnSave = false,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "vfx_Smoked", IconFrom = "WitheredBone",
                Description = "A wave of dread sweeps {rng} out in front of you. Creatures that fail a MAG save flee for {dur}."
            });
            // 3 x 6 = 18 points, half of which, 9, returns to the caster. No Save; the Melee reach
            // of 2.5 matches Shocking Grasp.
            l.Add(new SpellDef
            {
                Id = "vampiric_touch", Name = "Vampiric Touch", Level = 3, Classes = Of(ClassId.Warlock, ClassId.Wizard),
                Archetype = SpellArchetype.Melee, Skill = SpellSkill.Blood,
                DamageType = DndDamage.Necrotic, DiceCount = 3, DiceSides = 6, Range = 2.5f, Duration = 30f, Concentration = true,
                Cooldown = 2f, CastTime = 0.8f, Vfx = "vfx_ghost_hit", IconFrom = "Bloodbag",
                Description = "Your touch drains the life of a creature within reach, and you regain half the damage dealt. Recast for free while you concentrate. {pow}"
            });
            // Returned as a list rather than an array, so the static constructor can pass it to
            // MountainSpellData.Add before building All.
            return l;
        }
    }
}
