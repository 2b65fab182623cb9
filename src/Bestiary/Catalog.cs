/*
 * Builds the mod's creature catalog once and keeps it in static state. Define fills a list and two
 * lookup tables, one by prefab name and one by id, with CreatureDef entries. Each entry names a
 * base prefab and sets stats, drops, an optional customization delegate and spawn rules. The
 * forest set is written inline, and the swamp and mountain sets come from helper methods. A final
 * pass then binds four config settings per creature, registers its challenge rating and submits
 * display-name translations. Find and ById read the tables and return null for unknown or null
 * keys, so they return entries only after Define has run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The Icewindheim monster list: base creature (a native Valheim prefab), a parameter set,
    /// extra drops, optional custom components and spawn rules.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Every definition in the order Add saw it: the inline forest and meadow set, then the
        /// swamp set, then the mountain set. The config and localization passes in Define walk this
        /// order, and DefineMountain relies on the last element being the entry it just added.
        /// </summary>
        public static readonly List<CreatureDef> All = new List<CreatureDef>();
        /// <summary>
        /// Maps a prefab name to its definition. Add overwrites on a repeated key, so a duplicate
        /// prefab would leave two entries in All but only the later one reachable here.
        /// </summary>
        private static readonly Dictionary<string, CreatureDef> _byPrefab = new Dictionary<string, CreatureDef>();
        /// <summary>
        /// Maps an id to its definition, with the same last-write-wins rule as the prefab table.
        /// Ids also prefix the config keys built in BindCreatureConfig.
        /// </summary>
        private static readonly Dictionary<string, CreatureDef> _byId = new Dictionary<string, CreatureDef>();
        /// <summary>
        /// Set at the start of Define, before any entry is added, so a second call returns at once
        /// even if the first one stopped partway.
        /// </summary>
        private static bool _defined;

        /// <summary>
        /// Returns null for a null name (Dictionary.TryGetValue throws on a null key), for an
        /// unknown name, and for every name before Define has filled the table.
        /// </summary>
        public static CreatureDef Find(string prefabName)
        {
            return prefabName != null && _byPrefab.TryGetValue(prefabName, out var d) ? d : null;
        }

        /// <summary>
        /// Same lookup rules as Find, keyed by the definition's Id instead of its prefab name.
        /// </summary>
        public static CreatureDef ById(string id)
        {
            return id != null && _byId.TryGetValue(id, out var d) ? d : null;
        }

        public static void Define()
        {
            // A repeat run would add every entry to All a second time, bind config again, register
            // ratings again and call NoXp.Add again, so only the first call goes past this line.
            if (_defined) return;
            _defined = true;

            // Leader of the bandit group: it has LeaderGroup set and is the only bandit entry with
            // spawn rules, while the archer and captain share its Group tag. Its Meadows rule
            // (chance 6, interval 2400) is sparser than its Black Forest rule (chance 12, interval
            // 1800).
            Add(new CreatureDef
            {
                Id = "Bandit", DisplayName = "Bandit", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 0.125f,
                Health = 36f, DamageScale = 1f, Faction = Character.Faction.PlainsMonsters, Group = "TW_Bandits", LeaderGroup = true,
                VanillaNote = "Player model; weapon = Club 12 blunt / Stone axe 15 slash / Flint axe 20 slash",
                Mechanic = "Raider in leather. A natural spawn brings 1-3 extra bandits (some archers, sometimes a captain).",
                Spawns = new[]
                {
                    new SpawnRule { Tag = "Meadows", Biome = Meadows, Max = 3, Interval = 2400f, Chance = 6f, Distance = 60f, MinAltitude = 2f },
                    new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 3, Interval = 1800f, Chance = 12f, Distance = 60f, MinAltitude = 2f }
                }
            });
            // Sets no spawn rules of its own and no LeaderGroup; only the TW_Bandits Group tag
            // links it to the other bandit entries.
            Add(new CreatureDef
            {
                Id = "BanditArcher", DisplayName = "Bandit Archer", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 0.125f,
                Health = 28f, DamageScale = 1f, Faction = Character.Faction.PlainsMonsters, Group = "TW_Bandits",
                VanillaNote = "Player model; TW_BanditBow arrow = pierce 14 (Draugr bow style projectile), flint knife in melee",
                Mechanic = "Shoots from 6-22 m, draws a flint knife when pressed closer. Only appears in bandit groups."
            });
            // Its Cr of 2 is sixteen times the 0.125 of the other two bandits. DamageScale 0.8
            // tones down the bronze weapons named in VanillaNote, for example 35 slash becomes 28.
            Add(new CreatureDef
            {
                Id = "BanditCaptain", DisplayName = "Bandit Captain", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 2f,
                Health = 140f, DamageScale = 0.8f, Faction = Character.Faction.PlainsMonsters, Group = "TW_Bandits",
                VanillaNote = "Player model; Bronze sword 35 slash / Bronze axe 40 slash, troll-leather armor",
                Mechanic = "Rally: every ~15 s in combat, bandits within 15 m get +20% damage for 8 s. Only appears in bandit groups."
            });
            // The DamageMultiplier setting seeded from DamageScale is described as scaling the
            // base creature's damage, so 0.19 turns the fuling's 85 into about 16 per hit. Spawned
            // objects are passed to Variants.Goblin for customization.
            Add(new CreatureDef
            {
                Id = "Goblin", DisplayName = "Goblin", Base = "Goblin", Cr = 0.25f, Health = 40f, DamageScale = 0.19f, Scale = 0.8f,
                Tint = new Color(0.75f, 1f, 0.7f), Group = "TW_Goblins", LeaderGroup = true, Customize = Variants.Goblin,
                VanillaNote = "Fuling: 175 HP, weapons 85 blunt/slash/pierce",
                Mechanic = "Nimble Escape: 30% to dash ~3 m back after landing a melee hit. A natural spawn brings 1-4 more (rarely led by a bugbear).",
                Drops = new DropSpec[] { new DropSpec("Coins", 1, 6, 0.6f), new DropSpec("Flint", 1, 2, 0.3f), new DropSpec("LeatherScraps", 1, 2, 0.4f) },
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 5, Interval = 4500f, Chance = 3f, Distance = 60f, MinAltitude = 2f } }
            });
            // DamageScale 0.29 brings the brute's 130 blunt down to about 38. It has no spawn
            // rules and shares the TW_Goblins tag with the Goblin leader.
            Add(new CreatureDef
            {
                Id = "Bugbear", DisplayName = "Bugbear", Base = "GoblinBrute", Cr = 1f, Health = 200f, DamageScale = 0.29f, Scale = 0.9f,
                Tint = new Color(1f, 0.82f, 0.66f), Group = "TW_Goblins", Customize = Variants.Bugbear,
                VanillaNote = "Fuling brute: 800 HP, mass 50, blunt attacks 130 (+chop/pickaxe, harmless to players)",
                Mechanic = "Heavy, slow hits. Only appears in goblin groups (15%).",
                Drops = new DropSpec[] { new DropSpec("Coins", 4, 14, 0.8f), new DropSpec("LeatherScraps", 2, 4, 0.8f), new DropSpec("DeerHide", 1, 2, 0.6f), new DropSpec("Flint", 1, 3, 0.4f) }
            });
            // The biome mask Meadows | BlackForest combines both flags, so this single rule covers
            // both biomes. InForest = false is set on it.
            Add(new CreatureDef
            {
                Id = "TwigBlight", DisplayName = "Twig Blight", Base = "Greyling", Cr = 0.125f, Health = 14f, DamageScale = 0.9f, Scale = 0.9f,
                Tint = new Color(0.82f, 0.64f, 0.4f), Customize = Variants.Twig,
                VanillaNote = "Greyling: 20 HP, slash 5; fire VeryWeak",
                Mechanic = "Weak to fire (very weak, as the greyling).",
                Spawns = new[] { new SpawnRule { Tag = "Edges", Biome = Meadows | BlackForest, Max = 2, Interval = 400f, Chance = 30f, Distance = 30f, InForest = false } }
            });
            // GroupMin 1 and GroupMax 2 with GroupRadius 4 let one spawn place one or two blights
            // within 4 m. DamageScale 1 keeps the greydwarf damage unchanged.
            Add(new CreatureDef
            {
                Id = "NeedleBlight", DisplayName = "Needle Blight", Base = "Greydwarf", Cr = 0.25f, Health = 45f, DamageScale = 1f,
                Tint = new Color(0.72f, 0.86f, 0.45f), Customize = Variants.Needle,
                VanillaNote = "Greydwarf: 40 HP, slash 14 / thrown stone 10; fire VeryWeak",
                Mechanic = "Weak to fire.",
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 2, Interval = 300f, Chance = 30f, GroupMin = 1, GroupMax = 2, GroupRadius = 4f, Distance = 30f } }
            });
            // Day = false is set on its only rule. DamageScale 0.8 makes the brute's 30 slash into
            // 24.
            Add(new CreatureDef
            {
                Id = "VineBlight", DisplayName = "Vine Blight", Base = "Greydwarf_Elite", Cr = 0.5f, Health = 110f, DamageScale = 0.8f, Scale = 0.9f,
                Tint = new Color(0.45f, 0.8f, 0.45f), Customize = Variants.Vine,
                VanillaNote = "Greydwarf brute: 150 HP, slash 30 (area); fire VeryWeak",
                Mechanic = "Its hits root the target (move speed x0.1) for 1.5 s. Weak to fire.",
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 600f, Chance = 25f, Distance = 40f, Day = false } }
            });
            // DamageScale 0.7 makes the shaman's 30 poison bolt into 21 and its 14 melee into
            // about 10.
            Add(new CreatureDef
            {
                Id = "Dryad", DisplayName = "Dryad", Base = "Greydwarf_Shaman", Cr = 1f, Health = 70f, DamageScale = 0.7f,
                Tint = new Color(0.85f, 1.1f, 0.9f), Customize = Variants.Dryad,
                VanillaNote = "Greydwarf shaman: 60 HP, poison bolt 30, melee 14, heals hurt friends",
                Mechanic = "Heals blights (the shaman heal). Charm: every ~12 s the player it fights is slowed 50% for 3 s.",
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 900f, Chance = 20f, Distance = 40f } }
            });
            // Keeps the base troll damage (DamageScale 1) but lowers health from 600 to 500. Its
            // Cr of 5 is among the highest in the inline set.
            Add(new CreatureDef
            {
                Id = "Troll", DisplayName = "Troll", Base = "Troll", Cr = 5f, Health = 500f, DamageScale = 1f,
                Tint = new Color(0.45f, 0.75f, 0.45f), Customize = Variants.Troll,
                VanillaNote = "Troll: 600 HP, mass 50, blunt resistant / pierce weak, punch+slam+log swings (vanilla damage)",
                Mechanic = "Regeneration 5 HP/s unless it took fire or poison damage in the last 6 s.",
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 4000f, Chance = 5f, Distance = 80f, Day = false } }
            });
            // DamageScale 0.7 makes the ghost's 25 slash into 17.5. Its single Black Forest rule
            // has Day = false.
            Add(new CreatureDef
            {
                Id = "Specter", DisplayName = "Specter", Base = "Ghost", Cr = 1f, Health = 50f, DamageScale = 0.7f,
                Customize = Variants.Specter, Tint = new Color(0.8f, 0.95f, 1.15f),
                VanillaNote = "Ghost: 60 HP, slash 25; resistant to physical, weak to spirit, immune to poison",
                Mechanic = "Drain: each hit adds a 'Drained' stack (-10% max HP, max 3) until the victim finishes a long rest.",
                Drops = new DropSpec[] { new DropSpec("Coins", 3, 8, 0.5f), new DropSpec("BoneFragments", 1, 2, 0.5f) },
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 2, Interval = 600f, Chance = 20f, Distance = 40f, Day = false } }
            });
            // Sets DropAmountScale 1.5 and an ExtraDrops list with feathers at chance 1 instead of
            // a Drops list. DamageScale 0.6 turns the 55 bite into 33 and the 25 swipes into 15.
            Add(new CreatureDef
            {
                Id = "Owlbear", DisplayName = "Owlbear", Base = "Bjorn", Cr = 3f, Health = 350f, DamageScale = 0.6f, Scale = 1.1f,
                Customize = Variants.Owlbear,
                VanillaNote = "Bjorn: 500 HP, bite 55 / claws 50 / swipes 25 / slam 50",
                Mechanic = "Grapple: its hits root the target for 1 s.",
                DropAmountScale = 1.5f,
                ExtraDrops = new DropSpec[] { new DropSpec("Feathers", 2, 5, 1f) },
                Spawns = new[] { new SpawnRule { Tag = "BlackForest", Biome = BlackForest, Max = 1, Interval = 3000f, Chance = 10f, Distance = 80f } }
            });
            // DamageScale 2 doubles the boar's 10 blunt to 20, and PushScale 3 is the value behind
            // the described threefold knockback. DropAmountScale 2.5 and ExtraDrops follow the
            // same pattern as the Owlbear.
            Add(new CreatureDef
            {
                Id = "GiantBoar", DisplayName = "Giant Boar", Base = "Boar", Cr = 0.5f, Health = 120f, DamageScale = 2f, PushScale = 3f, Scale = 1.4f,
                Tint = new Color(0.8f, 0.64f, 0.55f), Customize = Variants.GiantBoar,
                VanillaNote = "Boar: 10 HP, blunt 10 (push 40), neutral until hurt",
                Mechanic = "Its hits knock the target back three times as far. Cannot be tamed.",
                DropAmountScale = 2.5f,
                ExtraDrops = new DropSpec[] { new DropSpec("RawMeat", 1, 2, 1f), new DropSpec("LeatherScraps", 1, 2, 1f) },
                Spawns = new[] { new SpawnRule { Tag = "Meadows", Biome = Meadows, Max = 1, Interval = 2000f, Chance = 10f, Distance = 60f } }
            });
            // DamageScale 0.09 reduces the 90 pierce sting to about 8. One spawn places 2 to 4
            // within 6 m, and Max 4 caps the count. The faction is set explicitly, unlike most
            // forest entries.
            Add(new CreatureDef
            {
                Id = "Stirge", DisplayName = "Stirge", Base = "Deathsquito", Cr = 0.125f, Health = 10f, DamageScale = 0.09f, Scale = 0.6f,
                Tint = new Color(1.25f, 0.55f, 0.55f), Faction = Character.Faction.ForestMonsters, Customize = Variants.Stirge,
                VanillaNote = "Deathsquito: 10 HP, sting pierce 90",
                Mechanic = "Its hits start a 4 s blood-drain damage over time (1.5/s, ignores armor). Faction changed to Forest so it does not fight greydwarves.",
                Drops = new DropSpec[] { new DropSpec("Entrails", 1, 1, 0.5f), new DropSpec("Bloodbag", 1, 1, 0.25f) },
                Spawns = new[] { new SpawnRule { Tag = "Night", Biome = Meadows | BlackForest, Max = 4, Interval = 1200f, Chance = 12f, GroupMin = 2, GroupMax = 4, GroupRadius = 6f, Distance = 40f, Day = false } }
            });
            // The only entry with Kind = Mimic, so its Enabled description mentions chest
            // conversion. It has no spawn rules. DamageScale 3.7 lifts the Neck's 6 bite to about
            // 22.
            Add(new CreatureDef
            {
                Id = "Mimic", DisplayName = "Mimic", Base = "Neck", Kind = CreatureKind.Mimic, Cr = 2f, Health = 150f, DamageScale = 3.7f,
                Faction = Character.Faction.Demon, Group = "TW_Mimics",
                VanillaNote = "Neck: 5 HP, bite slash 6",
                Mechanic = "10% of forest-crypt chests are mimics: opening one converts it. Sticky bite roots 1.5 s. Drops the chest's contents.",
                Drops = new DropSpec[] { new DropSpec("Coins", 10, 35, 1f), new DropSpec("Wood", 2, 4, 1f), new DropSpec("Flint", 1, 3, 0.4f) }
            });
            // The swamp and mountain sets are appended after the inline set. The config and rating
            // loop must follow both calls, because DefineMountain still edits its last entry after
            // adding it.
            DefineSwamp();
            DefineMountain();

            // config (keyed by Id) + challenge rating, after all CR values are final
            foreach (var d in All)
            {
                // BindCreatureConfig reads Kind, LeaderGroup, Spawns, Health and DamageScale, so
                // these must already hold their final values at this point.
                BindCreatureConfig(d);
                // The rating is registered under the prefab name, not under the Id.
                FennoTia.Rules.ChallengeRatings.Register(d.Prefab, d.Cr);
            }

            // Maps each creature's NameKey to its DisplayName; if two entries shared a key, the
            // later name would win.
            var dict = new Dictionary<string, string>();
            foreach (var d in All) dict[d.NameKey] = d.DisplayName;
            // The mimic reveal message goes into the same batch as the creature names, so it is
            // added only once, together with them.
            dict["tw_mimic_reveal"] = "The chest bares its teeth!";
            TWLoc.Add(dict);
        }

        /// <summary>
        /// Appends the definition and indexes it in one step. Both tables are keyed by the Prefab
        /// and Id values read at this moment, so changing either later would not move the table
        /// entry.
        /// </summary>
        private static void Add(CreatureDef d)
        {
            All.Add(d);
            _byPrefab[d.Prefab] = d;
            _byId[d.Id] = d;
        }

        /// <summary>
        /// Creates four settings in the Bestiary section, named Id plus a suffix, and stores them
        /// on the definition. Each is seeded with the design value. For Goblin this gives
        /// GoblinEnabled, GoblinSpawnMultiplier, GoblinHealth (default 40, range 1-5000) and
        /// GoblinDamageMultiplier (default 0.19, range 0.01-10).
        /// </summary>
        private static void BindCreatureConfig(CreatureDef d)
        {
            var name = d.DisplayName;
            // The text in parentheses names what the switch covers. A Mimic-kind entry gets ",
            // chest conversion". Otherwise an entry with LeaderGroup set, such as Bandit or
            // Goblin, or one with an empty spawn list gets ", group members". Troll, which has
            // spawn rules and no LeaderGroup, gets neither.
            d.Enabled = TWConfig.Bind("Bestiary", d.Id + "Enabled", true,
                "Allow " + name + " to appear on its own (natural spawns" +
                (d.Kind == CreatureKind.Mimic ? ", chest conversion" : (d.LeaderGroup || d.Spawns.Length == 0 ? ", group members" : "")) +
                "). Console spawns (spawn " + d.Prefab + ") always work.", true);
            // Default 1 within 0-5. The description gives 0 as the value for never appearing.
            d.SpawnMultiplier = TWConfig.Bind("Bestiary", d.Id + "SpawnMultiplier", 1f,
                "Scales how often " + name + " appears (spawn chance and maximum count; for group members the chance to be included). 0 = never.",
                new AcceptableValueRange<float>(0f, 5f), true);
            // Defaults to the design Health; the lowest (HagDecoy, 6) and the highest (FrostGiant,
            // 900) both lie inside 1-5000. VanillaNote is appended to the description.
            d.HealthCfg = TWConfig.Bind("Bestiary", d.Id + "Health", d.Health,
                "Max HP of a " + name + " (1 star). Design value; " + d.VanillaNote + ".",
                new AcceptableValueRange<float>(1f, 5000f), true);
            // HagDecoy's DamageScale of 0.01 sits exactly on the lower bound of 0.01-10, so no
            // creature's multiplier can be set below the decoy's default.
            d.DamageCfg = TWConfig.Bind("Bestiary", d.Id + "DamageMultiplier", d.DamageScale,
                "Multiplier on everything " + name + " deals, relative to the damage of the creature/weapon it is built from (1.0 = vanilla values; " + d.VanillaNote + ").",
                new AcceptableValueRange<float>(0.01f, 10f), true);
        }

        /// <summary>
        /// Adds the stag first, then eight mountain creatures through the Mountain helper, which
        /// fills in the shared group tag, faction and spawn template from the parameters that
        /// differ.
        /// </summary>
        private static void DefineMountain()
        {
            // The Boss faction, a Cr of 0, an explicit empty drop array and no spawn rules set it
            // apart from the rest of the mountain set.
            Add(new CreatureDef
            {
                Id = "StormDeer", DisplayName = "Spectral Stag", Base = "Deer", Cr = 0f,
                Health = 45f, DamageScale = 1f, Tint = new Color(0.45f, 0.7f, 1.5f),
                Faction = Character.Faction.Boss, Drops = new DropSpec[0],
                Customize = delegate (GameObject go)
                {
                    // Each spawned stag gets a TWMinion with CrumbleWithMaster switched on, plus a
                    // StormDeerPulse component.
                    go.AddComponent<TWMinion>().CrumbleWithMaster = true;
                    go.AddComponent<StormDeerPulse>();
                }
            });
            // A group value of 2 becomes both Max 2 and GroupMax 2 in the helper's rule. Its
            // chance of 14 is the highest in the mountain set.
            Mountain("DireWolf", "Dire Wolf", "Wolf", 1f, 160f, 0.85f, 1.25f, 14f, 2,
                new Color(0.65f, 0.7f, 0.8f), new DropSpec[] { new DropSpec("WolfPelt", 1, 2, 1f), new DropSpec("WolfFang", 1, 2, 0.6f) });
            // The only Mountain call that passes a customize delegate. The helper picks its
            // frost-breath Mechanic text by matching this id.
            Mountain("WinterWolf", "Winter Wolf", "Wolf", 3f, 260f, 1.1f, 1.4f, 8f, 1,
                new Color(1.2f, 1.35f, 1.5f), new DropSpec[] { new DropSpec("WolfPelt", 2, 3, 1f), new DropSpec("FreezeGland", 1, 2, 0.7f) },
                delegate (GameObject go) { go.AddComponent<MountainBreath>(); });
            // The Hatchling base is scaled up by 1.35. FreezeGland drops at chance 1 and Crystal
            // at 0.4.
            Mountain("WhiteWyrmling", "White Dragon Wyrmling", "Hatchling", 2f, 220f, 1.15f, 1.35f, 8f, 1,
                new Color(1.25f, 1.4f, 1.5f), new DropSpec[] { new DropSpec("FreezeGland", 2, 3, 1f), new DropSpec("Crystal", 1, 2, 0.4f) });
            // Cr 5 with 650 HP, the rarest spawn in the set after the Frost Giant (chance 4
            // against 2).
            Mountain("StoneGolem", "Stone Golem", "StoneGolem", 5f, 650f, 1f, 1f, 4f, 1,
                new Color(0.85f, 0.9f, 1f), new DropSpec[] { new DropSpec("Crystal", 5, 8, 1f), new DropSpec("Stone", 8, 12, 1f) });
            // The helper sets Day = false only for this id, so the werewolf's rule differs from
            // the others there.
            Mountain("Werewolf", "Werewolf", "Fenring", 3f, 350f, 1f, 1.05f, 7f, 1,
                new Color(0.7f, 0.75f, 0.85f), new DropSpec[] { new DropSpec("WolfFang", 2, 3, 1f), new DropSpec("WolfPelt", 1, 2, 0.5f) });
            Mountain("CultFanatic", "Cult Fanatic", "Fenring_Cultist", 2f, 260f, 0.8f, 1f, 4f, 1,
                new Color(0.75f, 0.7f, 0.9f), new DropSpec[] { new DropSpec("JuteRed", 1, 2, 0.6f), new DropSpec("Coins", 12, 25, 1f) });
            // Shares the Troll base with the Troll entry but runs under the mountain faction and
            // tag, with 430 HP and DamageScale 0.9.
            Mountain("Ogre", "Ogre", "Troll", 2f, 430f, 0.9f, 0.85f, 4f, 1,
                new Color(0.8f, 0.65f, 0.55f), new DropSpec[] { new DropSpec("LeatherScraps", 3, 5, 1f), new DropSpec("Coins", 15, 30, 1f) });
            // Passes null for the tint. Cr 8 is the highest in the file, and chance 2 is the
            // lowest in the set.
            Mountain("FrostGiant", "Frost Giant", "Player", 8f, 900f, 2f, 2.6f, 2f, 1, null,
                new DropSpec[] { new DropSpec("Coins", 30, 60, 1f), new DropSpec("WolfPelt", 3, 5, 1f), new DropSpec("Crystal", 3, 6, 0.5f) });
            // Mountain sets no Kind, so the Player-based giant is switched to Humanoid here. This
            // works on the list's last element, so it depends on the FrostGiant call being the
            // final Add before this line.
            All[All.Count - 1].Kind = CreatureKind.Humanoid;
        }

        /// <summary>
        /// Shared template: Group TW_Mountain, the MountainMonsters faction, and one Mountain rule
        /// with interval 1800, distance 60, minimum altitude 100 and groups of 1 up to group, which
        /// also sets Max. The Mechanic text and the Day flag come from comparing id with fixed
        /// names, so renaming WinterWolf or Werewolf changes them. tint and customize may be null.
        /// </summary>
        private static void Mountain(string id, string name, string basePrefab, float cr, float hp, float damage, float scale, float chance, int group, Color? tint, DropSpec[] drops, Action<GameObject> customize = null)
        {
            Add(new CreatureDef
            {
                Id = id, DisplayName = name, Base = basePrefab, Cr = cr, Health = hp, DamageScale = damage, Scale = scale, Tint = tint,
                Drops = drops, Customize = customize, Group = "TW_Mountain", Faction = Character.Faction.MountainMonsters,
                Mechanic = id == "WinterWolf" ? "Telegraphed frost breath every 12 seconds in combat." : "Mountain predator; native attacks and movement.",
                Spawns = new[] { new SpawnRule { Tag = "Mountain", Biome = Heightmap.Biome.Mountain, Max = group, Interval = 1800f, Chance = chance, Distance = 60f, GroupMin = 1, GroupMax = group, MinAltitude = 100f, Day = id != "Werewolf" } }
            });
        }

        /// <summary>
        /// Adds the swamp set, which includes two helper bodies without spawn rules (HagDecoy and
        /// RaisedSkeleton), then puts those two on the no-XP list.
        /// </summary>
        private static void DefineSwamp()
        {
            // DamageScale 0.3 turns the draugr's 48 axe slash into about 14. One spawn places 2 to
            // 4 within 4 m at night, at altitude -1.5 or higher.
            Add(new CreatureDef
            {
                Id = "Zombie", DisplayName = "Zombie", Base = "Draugr", Cr = 0.25f, Health = 45f, DamageScale = 0.3f,
                Tint = new Color(0.62f, 0.8f, 0.55f), Customize = Variants.Zombie,
                VanillaNote = "Draugr: 100 HP, axe slash 48 (+bow, shield), speed 5; fire resistant",
                Mechanic = "Slow (2.2 m/s). Undead Fortitude: a killing blow leaves it on 1 HP with 50% chance unless it carried fire or spirit damage.",
                Drops = new DropSpec[] { new DropSpec("Entrails", 1, 1, 0.5f), new DropSpec("BoneFragments", 1, 2, 0.5f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 4, Interval = 900f, Chance = 15f, Distance = 25f, GroupMin = 2, GroupMax = 4, GroupRadius = 4f, Day = false, MinAltitude = -1.5f } }
            });
            // Uses the same Draugr base as Zombie and differs through Scale 0.9, tint,
            // Variants.Ghoul and a daytime-capable rule (no Day flag set).
            Add(new CreatureDef
            {
                Id = "Ghoul", DisplayName = "Ghoul", Base = "Draugr", Cr = 1f, Health = 75f, DamageScale = 0.3f, Scale = 0.9f,
                Tint = new Color(1.3f, 1.3f, 1.38f), Customize = Variants.Ghoul,
                VanillaNote = "Draugr: 100 HP, axe slash 48, run 5",
                Mechanic = "Faster than a draugr (6.5 m/s). Its hits paralyse the target for 1 s (60% chance; elves and half-elves are immune; 3 s immunity afterwards).",
                Drops = new DropSpec[] { new DropSpec("Entrails", 1, 1, 0.5f), new DropSpec("Coins", 2, 8, 0.4f), new DropSpec("BoneFragments", 1, 2, 0.5f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 3, Interval = 1200f, Chance = 10f, Distance = 30f, GroupMin = 2, GroupMax = 3, GroupRadius = 4f, MinAltitude = -1.5f } }
            });
            // DamageScale 0.5 halves the elite's 58 sword slash to 29. WitheredBone drops at
            // chance 0.3.
            Add(new CreatureDef
            {
                Id = "Wight", DisplayName = "Wight", Base = "Draugr_Elite", Cr = 3f, Health = 170f, DamageScale = 0.5f, Scale = 1.05f,
                Tint = new Color(0.6f, 0.68f, 0.9f), Customize = Variants.Wight,
                VanillaNote = "Draugr Elite: 200 HP, sword slash 58, speed 5/6",
                Mechanic = "Life Drain: heals half of the damage it deals. Every ~20 s in a fight it raises a Zombie (max 2 alive, no XP, no loot).",
                Drops = new DropSpec[] { new DropSpec("Entrails", 2, 3, 1f), new DropSpec("Coins", 6, 16, 0.6f), new DropSpec("BoneFragments", 2, 4, 0.7f), new DropSpec("WitheredBone", 1, 1, 0.3f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 2500f, Chance = 8f, Distance = 50f, Day = false, MinAltitude = -1.5f } }
            });
            // DamageScale 0.14 reduces the blob's 90 poison cloud to about 13.
            Add(new CreatureDef
            {
                Id = "Ooze", DisplayName = "Gray Ooze", Base = "Blob", Cr = 0.5f, Health = 30f, DamageScale = 0.14f,
                Tint = new Color(0.7f, 0.72f, 0.8f), Customize = Variants.Ooze,
                VanillaNote = "Blob: 50 HP, poison cloud 90 (damage over time); weak to blunt, frost, lightning",
                Mechanic = "A slow puddle with a weak poison cloud. Weak to blunt, frost and lightning, resists slash, pierce and fire.",
                Drops = new DropSpec[] { new DropSpec("Ooze", 1, 2, 0.7f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 2, Interval = 900f, Chance = 15f, Distance = 20f, MinAltitude = -1f } }
            });
            // DamageScale 0.3 reduces the 115 cloud to about 35. Scale 1.2 is set on top of the
            // larger BlobElite base.
            Add(new CreatureDef
            {
                Id = "BlackPudding", DisplayName = "Black Pudding", Base = "BlobElite", Cr = 4f, Health = 240f, DamageScale = 0.3f, Scale = 1.2f,
                Tint = new Color(0.22f, 0.22f, 0.28f), Customize = Variants.BlackPudding,
                VanillaNote = "BlobElite: 150 HP, poison cloud 115; weak to blunt, frost, lightning",
                Mechanic = "Split: hit by slashing or lightning damage while it has more than 20 HP left, it divides in two smaller puddings that share its HP (max 2 generations; the halves give half the XP each).",
                Drops = new DropSpec[] { new DropSpec("Ooze", 2, 3, 1f), new DropSpec("IronScrap", 1, 2, 0.4f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 3000f, Chance = 8f, Distance = 50f, MinAltitude = -1f } }
            });
            // DamageScale 0.06 brings the 90 cloud down to about 5. Scale 2 doubles the Blob base.
            Add(new CreatureDef
            {
                Id = "GelatinousCube", DisplayName = "Gelatinous Cube", Base = "Blob", Cr = 2f, Health = 160f, DamageScale = 0.06f, Scale = 2f,
                Customize = Variants.GelatinousCube,
                VanillaNote = "Blob: 50 HP, poison cloud 90, run 2; body replaced by a translucent 2.5 m cube",
                Mechanic = "Slow (1.6 m/s). Engulf: a player it touches is rooted and takes 4 acid damage per second for up to 4 s, or until the cube loses 20% of its max HP.",
                Drops = new DropSpec[] { new DropSpec("Ooze", 2, 3, 1f), new DropSpec("Coins", 8, 30, 0.8f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 3500f, Chance = 8f, Distance = 60f, MinAltitude = -1f } }
            });
            // Its rule is limited to an altitude band from -2 to 5 through MaxAltitude.
            Add(new CreatureDef
            {
                Id = "ShamblingMound", DisplayName = "Shambling Mound", Base = "Abomination", Cr = 5f, Health = 450f, DamageScale = 0.5f, Scale = 0.95f,
                Tint = new Color(0.8f, 1.15f, 0.7f), Customize = Variants.ShamblingMound,
                VanillaNote = "Abomination: 800 HP, blunt 60-80 (+chop/pickaxe), weak to fire",
                Mechanic = "Lightning Absorption: lightning damage heals it. Grapple: its hits root the target for 1.5 s.",
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 4500f, Chance = 8f, Distance = 60f, MinAltitude = -2f, MaxAltitude = 5f } }
            });
            // Keeps the Wraith base prefab and lowers the 60 slash to 42 with DamageScale 0.7.
            Add(new CreatureDef
            {
                Id = "Wraith", DisplayName = "Wraith", Base = "Wraith", Cr = 5f, Health = 140f, DamageScale = 0.7f,
                Tint = new Color(0.6f, 0.72f, 1.1f), Customize = Variants.Wraith,
                VanillaNote = "Wraith: 100 HP, slash 60, flies; resists physical, weak to fire and spirit",
                Mechanic = "Its hits apply the Drained effect (-10% max HP per stack, max 3, until a long rest).",
                Drops = new DropSpec[] { new DropSpec("Chain", 1, 1, 0.4f), new DropSpec("BoneFragments", 1, 2, 0.4f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 2500f, Chance = 10f, Distance = 50f, Day = false, MinAltitude = -2f } }
            });
            // The rule's altitude band runs from -3 to -0.1, and its Distance of 8 is the smallest
            // in the file. One spawn places one or two leeches within 3 m.
            Add(new CreatureDef
            {
                Id = "GiantLeech", DisplayName = "Giant Leech", Base = "Leech", Cr = 0.5f, Health = 40f, DamageScale = 0.25f, Scale = 1.6f,
                Tint = new Color(0.85f, 0.65f, 0.6f), Customize = Variants.GiantLeech,
                VanillaNote = "Leech: 60 HP, pierce 20 + poison 70; swims in swamp water",
                Mechanic = "Latch: its hits make the target bleed (2 damage per second for 6 s, ignores armor).",
                Drops = new DropSpec[] { new DropSpec("Bloodbag", 1, 2, 0.7f), new DropSpec("Guck", 1, 1, 0.2f) },
                Spawns = new[] { new SpawnRule { Tag = "SwampWater", Biome = Swamp, Max = 3, Interval = 900f, Chance = 25f, Distance = 8f, GroupMin = 1, GroupMax = 2, GroupRadius = 3f, MinAltitude = -3f, MaxAltitude = -0.1f } }
            });
            // DamageScale 0.5 halves both parts of the fireball, 10 blunt to 5 and 40 fire to 20.
            // MinAltitude 0 is higher than the other swamp rules.
            Add(new CreatureDef
            {
                Id = "Magmin", DisplayName = "Magmin", Base = "Surtling", Cr = 0.5f, Health = 28f, DamageScale = 0.5f, Scale = 0.8f,
                Tint = new Color(1.35f, 0.85f, 0.55f), Customize = Variants.Magmin,
                VanillaNote = "Surtling: 20 HP, fireball blunt 10 + fire 40; immune to fire and poison, weak to frost",
                Mechanic = "Death Burst: when it dies, players within 3 m take 14 fire damage. Rare in the swamp (the surtling's fire-geyser spawner is not touched).",
                Drops = new DropSpec[] { new DropSpec("Coal", 1, 3, 1f), new DropSpec("SurtlingCore", 1, 1, 0.2f) },
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 2, Interval = 1500f, Chance = 10f, Distance = 30f, GroupMin = 1, GroupMax = 2, GroupRadius = 2f, MinAltitude = 0f } }
            });
            // Chance 5 over an interval of 6000, the longest interval in the file, with Day =
            // false.
            Add(new CreatureDef
            {
                Id = "GreenHag", DisplayName = "Green Hag", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 3f, Health = 130f, DamageScale = 1.2f,
                Faction = Character.Faction.Demon, Group = "TW_Hags", Tint = new Color(0.65f, 0.95f, 0.6f),
                VanillaNote = "Player model; flint knife (pierce 15-ish) as claws",
                Mechanic = "Illusory Decoys: every ~15 s in a fight she creates two harmless copies of herself (low HP, vanish when hit or after 10 s).",
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 1, Interval = 6000f, Chance = 5f, Distance = 80f, Day = false, MinAltitude = 0.5f } }
            });
            // Helper body with no spawn rules and Cr 0. It shares the hag's faction, tag and tint,
            // and its DamageScale of 0.01 sits on the config floor.
            Add(new CreatureDef
            {
                Id = "HagDecoy", DisplayName = "Green Hag (illusion)", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 0f, Health = 6f, DamageScale = 0.01f,
                Faction = Character.Faction.Demon, Group = "TW_Hags", Tint = new Color(0.65f, 0.95f, 0.6f),
                VanillaNote = "Player model, unarmed",
                Mechanic = "Helper body of the Green Hag: harmless, vanishes after 10 s or when hit. Gives no XP, no loot."
            });
            // Group leader of TW_Cultists (LeaderGroup set). It is the only cultist-group entry
            // with spawn rules.
            Add(new CreatureDef
            {
                Id = "Cultist", DisplayName = "Cultist", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 0.125f, Health = 30f, DamageScale = 1f,
                Faction = Character.Faction.Demon, Group = "TW_Cultists", LeaderGroup = true, Tint = new Color(0.6f, 0.4f, 0.42f),
                VanillaNote = "Player model; Club 12 blunt / flint knife",
                Mechanic = "Robed zealot. A natural spawn brings 1-3 more cultists, sometimes led by a Necromancer. Rarely carries a scroll or a healing potion.",
                Spawns = new[] { new SpawnRule { Tag = "Swamp", Biome = Swamp, Max = 4, Interval = 2000f, Chance = 8f, Distance = 60f, MinAltitude = 0.5f } }
            });
            // Has no spawn rules of its own; only the TW_Cultists tag links it to the Cultist
            // leader.
            Add(new CreatureDef
            {
                Id = "Necromancer", DisplayName = "Necromancer", Base = "Player", Kind = CreatureKind.Humanoid, Cr = 3f, Health = 100f, DamageScale = 1f,
                Faction = Character.Faction.Demon, Group = "TW_Cultists", Tint = new Color(0.4f, 0.34f, 0.5f),
                VanillaNote = "Player model; staff bolt blunt 8 + spirit 22 (slow projectile), flint knife",
                Mechanic = "Keeps his distance and fires slow spirit bolts. Every ~12 s in a fight he raises a skeleton (max 3; they crumble when he dies, no XP). Drops spell scrolls. Only appears in cultist groups."
            });
            // Sets an explicit empty drop array. The TW_Cultists tag puts it in the cultist group.
            Add(new CreatureDef
            {
                Id = "RaisedSkeleton", DisplayName = "Raised Skeleton", Base = "Skeleton", Cr = 0.25f, Health = 30f, DamageScale = 0.7f,
                Group = "TW_Cultists", Customize = Variants.RaisedSkeleton,
                VanillaNote = "Skeleton: 40 HP, sword slash 25, bow, shield",
                Mechanic = "Helper body of the Necromancer: a plain skeleton (group TW_Cultists: hostile to the player side only) that crumbles 2 s after its master is gone. No XP, no loot.",
                Drops = new DropSpec[0]
            });
            // These names are literal strings, not read from the HagDecoy and RaisedSkeleton
            // entries, so renaming those entries does not update them.
            FennoTia.Rules.CrData.NoXp.Add("TW_HagDecoy");
            FennoTia.Rules.CrData.NoXp.Add("TW_RaisedSkeleton");
        }

        /// <summary>
        /// Short aliases used by the spawn rules above. All static field initializers finish before
        /// any static method of the class runs, so declaring these last does not leave them unset
        /// when Define reads them.
        /// </summary>
        private static readonly Heightmap.Biome Meadows = Heightmap.Biome.Meadows;
        private static readonly Heightmap.Biome BlackForest = Heightmap.Biome.BlackForest;
        private static readonly Heightmap.Biome Swamp = Heightmap.Biome.Swamp;
    }
}
