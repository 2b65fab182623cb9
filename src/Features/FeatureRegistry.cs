/*
 * Keeps a fixed table of feature and race-trait texts by id, filled once by the static
 * constructor, and answers three questions about a record. Describe looks up one id and returns a
 * copy. AllFor walks the class's level table in rising level order, then appends the race's
 * traits. ActiveFor filters one shared set of tile objects by whether the record has each feature.
 * Describe hands out copies, so AllFor can stamp a level on each entry without changing the shared
 * table. The tiles are built once and reused, so state such as cooldowns is shared by every
 * caller.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;

namespace FennoTia.Features
{
    /// <summary>
    /// Every class feature and race trait by id: its name and what it does (Describe), the ones a
    /// record holds (AllFor), and the tiles of those that are used with a key (ActiveFor). Each tile
    /// is made once and kept, so its cooldown holds wherever it is used from.
    /// </summary>
    internal static class FeatureRegistry
    {
        /// <summary>
        /// Keyed by feature id and written only through D during static construction; readers get
        /// copies through Describe and never the stored objects.
        /// </summary>
        private static readonly Dictionary<string, FeatureInfo> Infos = new Dictionary<string, FeatureInfo>();

        /// <summary>
        /// Indexer assignment means a repeated id replaces the earlier entry instead of throwing.
        /// Stored entries keep Level at its default; the level is stamped per call in Info.
        /// </summary>
        private static void D(string id, string name, string description) =>
            Infos[id] = new FeatureInfo { Id = id, Name = name, Description = description };

        /// <summary>
        /// Runs once, before any static member is first used, so Describe and AllFor always see the
        /// full table.
        /// </summary>
        static FeatureRegistry()
        {
            // Barbarian
            D("rage", "Rage", "Enter a rage for a while: more melee damage (growing with weapon skill) and half the blunt, slash and pierce damage taken. Uses per long rest grow with level.");
            D("reckless_attack", "Reckless Attack", "Throw caution aside for a short while: your melee hits deal more damage, but you also take more damage. Press again to stop.");
            D("unarmored_defense_con", "Unarmored Defense (CON)", "With no armor (or only robes) on, you deal more melee damage and take less damage.");
            D("danger_sense", "Danger Sense", "You see attacks coming from afar: damage from attackers at a distance is reduced.");
            D("extra_attack", "Extra Attack", "Your weapon hits deal more damage.");
            D("fast_movement", "Fast Movement", "You move faster than others of your kind while lightly armored.");
            D("feral_instinct", "Feral Instinct", "While raging you also move faster.");
            D("brutal_critical", "Brutal Critical", "Your melee hits can land a brutal strike that deals extra weapon damage.");
            // Bard
            D("bardic_song", "Bardic Song", "Two songs: one weakens nearby enemies, the other speeds up your allies.");
            D("song_of_rest", "Song of Rest", "Your songs help your companions recover while they rest.");
            D("font_of_inspiration", "Font of Inspiration", "Your inspiration returns faster.");
            // Cleric
            D("blessed_healer", "Blessed Healer", "Your healing spells heal much more.");
            D("turn_undead", "Turn Undead", "Your faith drives the undead away in fear.");
            D("destroy_undead", "Destroy Undead", "Weak undead that you turn are destroyed outright.");
            D("divine_strike", "Divine Strike", "Once every few seconds a melee hit adds radiant damage, growing with Faith and MAG.");
            // Druid
            D("wild_growth", "Wild Growth", "Spend spell points to grow the healthy plants around you at once and make picked bushes ripe again. The radius grows with Farming and your spell level.");
            D("druid_no_metal", "Druidic Oath", "Druids do not wear metal: metal armor or shields reduce your spell power.");
            D("wild_shape", "Wild Shape", "Turn into a beast you have seen: deer, boar, gull, neck, and from level 7 wolf, bear, drake or lox. The beast has its own health; you return to your shape when it runs out, when time is up, or when you press the key again. Two uses per short rest.");
            // Fighter
            D("improved_critical", "Improved Critical", "Your weapon hits have a chance to be critical hits that deal extra damage.");
            D("fighting_style", "Fighting Style", "A fighting style of your choice: Defense (less damage taken in armor), Great Weapon (two-handed melee), Archery (ranged) or Dueling (one weapon in one hand).");
            D("second_wind", "Second Wind", "You catch your breath in the middle of a fight and recover some health.");
            D("action_surge", "Action Surge", "Push yourself beyond your limits for a few seconds: your weapon hits deal much more damage. Once per rest.");
            D("indomitable", "Indomitable", "When you fail a saving throw you may roll it again, once per rest.");
            // Monk
            D("martial_arts", "Martial Arts", "Your unarmed strikes deal extra blunt damage, more from level 5.");
            D("unarmored_defense_mag", "Unarmored Defense (MAG)", "Without armor your dexterity and inner focus protect you.");
            D("unarmored_movement", "Unarmored Movement", "Without armor you move faster.");
            D("evasion", "Evasion", "Area attacks that allow a save deal you no damage when you save and only half when you fail.");
            // Paladin
            D("lay_on_hands", "Lay on Hands", "A pool of healing you give by touch.");
            D("divine_sense", "Divine Sense", "You sense undead and fiends nearby.");
            D("divine_smite", "Divine Smite", "Spend spell points to charge your weapon for a few seconds: each melee hit adds radiant damage, more against undead and fiends, and staggers harder.");
            D("aura_of_protection", "Aura of Protection", "Raise an aura that stays until you lower it: you and the players near you take less damage.");
            // Ranger
            D("archery_mastery", "Archery Mastery", "Your bows and crossbows deal more damage.");
            D("animal_companion", "Animal Companion", "Bond with one of your tamed animals; it becomes your companion.");
            D("favored_biome", "Favored Biome", "You travel faster in the biome you know best.");
            D("lands_stride", "Land's Stride", "Rough ground no longer slows you, unless you are magically slowed.");
            // Rogue
            D("sneak_attack", "Sneak Attack", "A hit with a knife, sword, bow or crossbow on an unaware enemy, or one next to your ally, deals extra damage growing with level and Sneak. It needs a few seconds to ready again.");
            D("stealthy", "Stealthy", "You learn to sneak faster.");
            D("cunning_action", "Cunning Action", "You dodge and dash with less effort.");
            D("uncanny_dodge", "Uncanny Dodge", "Every few seconds you take only half the damage of a hit.");
            // Sorcerer
            D("draconic_resilience", "Draconic Resilience", "Your draconic bloodline makes you tougher: extra health per level.");
            D("metamagic", "Metamagic", "Shape your spells with sorcery points: Quickened casts a spell at once, Twinned sends a single-target spell at a second target. Press to switch the mode.");
            D("elemental_affinity", "Elemental Affinity", "Spells of your draconic element deal more damage, growing with MAG.");
            // Warlock
            D("pact_familiar", "Pact Familiar", "Summon a familiar that follows you and fights at your side, once per short rest.");
            D("pact_magic", "Pact Magic", "Your spell points refresh on a short rest.");
            D("armor_of_shadows", "Armor of Shadows", "You can cast Mage Armor on yourself at will.");
            // Wizard
            D("arcane_mastery", "Arcane Mastery", "Your spells deal more damage.");
            D("spellbook", "Spellbook", "You learn new spells from scrolls you find.");
            D("arcane_recovery", "Arcane Recovery", "After a short rest you regain some spell points, once a day. It works by itself.");
            // Races
            D("versatile", "Versatile", "Humans gain skills faster and get a point in every ability.");
            D("darkvision", "Darkvision", "You see better in the dark.");
            D("fey_ancestry", "Fey Ancestry", "You cannot be put to sleep, charmed or incapacitated by magic.");
            D("trance", "Trance", "Instead of sleeping you meditate: your short rests finish faster.");
            D("dwarven_resilience", "Dwarven Resilience", "You resist poison.");
            D("armor_unhindered", "Armor Unhindered", "Heavy armor does not slow you down.");
            D("stonecunning", "Stonecunning", "Ore near you glows; buried silver shows once Bonemass is defeated.");
            D("lucky", "Lucky", "A small chance that a hit misses you entirely.");
            D("brave", "Brave", "You cannot be frightened.");
            D("gnome_cunning", "Gnome Cunning", "You take less fire, frost, lightning and spirit damage from creatures.");
            D("relentless_endurance", "Relentless Endurance", "A blow that would kill you leaves you at one health instead, once per rest.");
            D("savage_attacks", "Savage Attacks", "Your weapon hits can land savage critical hits that deal double damage.");
            D("hellish_resistance", "Hellish Resistance", "You resist fire.");
            D("infernal_legacy", "Infernal Legacy", "You can cast Hellish Rebuke without knowing the spell.");
            D("draconic_ancestry", "Draconic Ancestry", "Pick a dragon element; you resist its damage and your breath weapon uses it.");
            D("breath_weapon", "Breath Weapon", "Exhale your element in a cone: each enemy in it takes damage and may save for half. Once per short rest; stronger from level 6.");
            D("stone_endurance", "Stone's Endurance", "When a heavy hit lands, you shrug off part of it (more with CON and Blocking), once per short rest.");
            D("powerful_build", "Powerful Build", "You carry much more.");
            D("mountain_born", "Mountain Born", "You resist frost, and freezing counts only as cold for you.");
        }

        /// <summary>The tiles, in the order the HUD shows them.</summary>
        private static readonly Func<ActiveBase>[] Tiles =
        {
            () => new RageFeature(),
            () => new RecklessAttackFeature(),
            () => new ActionSurgeFeature(),
            () => new DivineSmiteFeature(),
            () => new AuraOfProtectionFeature(),
            () => new WildGrowthFeature(),
            () => new WildShapeFeature(),
            () => new CompanionFeature(),
            () => new MetamagicFeature(),
            () => new FamiliarFeature(),
            () => new ArcaneRecoveryFeature(),
            () => new BreathFeature(),
            () => new StoneEnduranceTile(),
        };

        /// <summary>
        /// Null until the first ActiveFor call, then one instance per factory in Tiles, kept and
        /// never rebuilt, so every caller works with the same tile objects.
        /// </summary>
        private static List<ActiveBase> _made;

        /// <summary>Name and description of a feature id; null when unknown.</summary>
        public static FeatureInfo Describe(string id)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key;
            // unknown ids also return null.
            if (id == null || !Infos.TryGetValue(id, out FeatureInfo info)) return null;
            // A fresh copy, so a caller that sets Level (as Info does) leaves the shared entry
            // untouched.
            return new FeatureInfo { Id = info.Id, Name = info.Name, Description = info.Description, Level = info.Level };
        }

        /// <summary>The features the record holds: its class's up to its level, by level, then its
        /// race's traits (level 0). Ids without a description get their id as name.</summary>
        public static IEnumerable<FeatureInfo> AllFor(CharacterRecord rec)
        {
            // A null record gives an empty list, never null.
            var list = new List<FeatureInfo>();
            if (rec == null) return list;
            // A class with no definition or no level table adds no class features, but the race
            // traits below are still added.
            ClassDef cd = ClassData.Get(rec.Class);
            if (cd != null && cd.FeaturesByLevel != null)
            {
                // The keys are copied and sorted because dictionary order is not guaranteed; keys
                // {3, 1, 2} are read as 1, 2, 3, so the list runs by level.
                var levels = new List<int>(cd.FeaturesByLevel.Keys);
                levels.Sort();
                foreach (int level in levels)
                {
                    // Levels above the record's level are skipped; a level 4 record gets the
                    // entries for levels up to 4 and none beyond.
                    if (level > rec.Level) continue;
                    // Entries with the id "asi" are never listed; every other id is added with the
                    // level it appears at.
                    foreach (string id in cd.FeaturesByLevel[level])
                        if (id != "asi") list.Add(Info(id, level));
                }
            }
            // Race traits come after all class features, each with level 0.
            RaceDef rd = RaceData.Get(rec.Race);
            if (rd != null && rd.TraitIds != null)
                foreach (string id in rd.TraitIds) list.Add(Info(id, 0));
            return list;
        }

        /// <summary>The tiles of the features the record holds.</summary>
        public static IEnumerable<ActiveBase> ActiveFor(CharacterRecord rec)
        {
            // The tiles are made lazily on the first call, independent of which record asks; later
            // calls reuse them.
            if (_made == null)
            {
                _made = new List<ActiveBase>();
                foreach (Func<ActiveBase> make in Tiles) _made.Add(make());
            }
            var list = new List<ActiveBase>();
            // The result keeps the order of Tiles and holds only the tiles whose Id passes
            // CharacterApi.HasFeature for this record.
            foreach (ActiveBase tile in _made)
                if (CharacterApi.HasFeature(rec, tile.Id)) list.Add(tile);
            return list;
        }

        /// <summary>
        /// Builds the entry AllFor reports for one id at one level.
        /// </summary>
        private static FeatureInfo Info(string id, int level)
        {
            // An id without a description still appears, with its id as the name and an empty
            // description.
            FeatureInfo info = Describe(id) ?? new FeatureInfo { Id = id, Name = id, Description = "" };
            // Safe to set because Describe returned a copy, or the placeholder was just made.
            info.Level = level;
            return info;
        }
    }
}
