/*
 * Declares the feature tunables as static ConfigEntry fields and binds each one in Init under the
 * one section S, with a default, a description and usually a range. Init returns at once when
 * QuickenedCost is set, so repeated calls bind only once. Four shared ranges cover most floats:
 * shares from 0 to 1, multipliers from 0.1 to 5, powers from 0 to 500 and durations from 1 to 600
 * seconds. Entries that need other limits build their own range inline.
 */
using BepInEx.Configuration;
using FennoTia.Core;
using FennoTia.Spells;

namespace FennoTia.Features
{
    /// <summary>
    /// The [Features] settings the class features and race traits read. Every entry is null until
    /// Init runs (FeaturesModule.Init binds them first). The numbers shape combat, so they are
    /// synced: the server's values hold for every player.
    /// </summary>
    internal static class FeatureCfg
    {
        /// <summary>
        /// Every entry binds under this one section name; renaming it would leave values saved
        /// under the old name unread.
        /// </summary>
        private const string S = "Features";

        // Sorcerer metamagic.
        public static ConfigEntry<int> QuickenedCost, TwinnedMinCost, SorceryPointsPerLevel;
        // Cleric.
        public static ConfigEntry<float> BlessedHealer;
        // Dragonborn breath weapon.
        public static ConfigEntry<float> BreathRange, BreathAngle, BreathPower1, BreathPower6, BreathSeconds;
        /// <summary>
        /// String entries with no range; their keys come from BreathRules constants rather than
        /// literals here.
        /// </summary>
        public static ConfigEntry<string> BreathFxFire, BreathFxCold, BreathFxLightning, BreathFxPoison;
        // Barbarian.
        public static ConfigEntry<float> RageBonusMin, RageBonusMax, RageIncoming, RageSeconds,
            RecklessDealt, RecklessTaken, RecklessSeconds, DangerSenseRange, DangerSenseMult;
        // Fighter, Ranger and the fighting styles.
        public static ConfigEntry<float> SurgeDamage, SurgeSeconds, ExtraAttackMult, ArcheryMastery,
            StyleArchery, StyleGreatWeapon, StyleDueling, StyleDefense,
            ImprovedCritChance, CritMultiplier;
        // Monk and Rogue.
        public static ConfigEntry<float> MartialPower1, MartialPower5, SneakPower, SneakCooldown, SneakAllyRange,
            UncannyMult, UncannyCooldown;
        // Paladin.
        public static ConfigEntry<float> SmiteBase, SmiteVsUndead, SmiteSeconds, AuraReduction, AuraRange;
        /// <summary>
        /// An int, like the sorcery point entries, because it counts whole spell points.
        /// </summary>
        public static ConfigEntry<int> SmiteCost;
        // Races.
        public static ConfigEntry<float> SavageChance, SavageMult, GnomeCunning, LuckyChance,
            StoneEndThreshold, StoneEndPower, StoneEndPerCon, DraconicHpPerLevel, TranceSpeed;
        // Druid Wild Growth.
        public static ConfigEntry<float> GrowthMinFactor, GrowthBaseRadius, GrowthPerSlot;
        /// <summary>
        /// An int with a range of 1 to 500, so the cap can never be set to zero.
        /// </summary>
        public static ConfigEntry<int> GrowthMaxPlants;

        internal static void Init()
        {
            // QuickenedCost is the first entry bound, so a non-null value shows that an earlier
            // call has begun binding; without this check every key would be bound again.
            if (QuickenedCost != null) return;
            // Shares from 0 to 1: an entry on this range, such as RageIncoming or StyleDefense,
            // can lower damage but never raise it.
            var pct = new AcceptableValueRange<float>(0f, 1f);
            // Multipliers from 0.1 to 5, so values below 1 are allowed too; RecklessDealt at 1.25
            // means 25% more melee damage.
            var mult = new AcceptableValueRange<float>(0.1f, 5f);
            // Flat power from 0 to 500, shared by the breath, martial, sneak, smite and stone
            // entries.
            var power = new AcceptableValueRange<float>(0f, 500f);
            // Durations from 1 to 600 seconds, so no timed effect can be set to zero length.
            var secs = new AcceptableValueRange<float>(1f, 600f);

            // Integer entries build their own 0 to 20 range, since the shared ranges hold floats.
            QuickenedCost = TWConfig.Bind(S, "QuickenedCost", 2, "Sorcerer Quickened Spell: sorcery points it costs (the spell is cast at once).", new AcceptableValueRange<int>(0, 20), true);
            // Per its text, a 3rd-level spell costs 3 points, while a cantrip costs the minimum of
            // 1.
            TwinnedMinCost = TWConfig.Bind(S, "TwinnedMinCost", 1, "Sorcerer Twinned Spell: sorcery points it costs at least; it costs the spell's level when that is more.", new AcceptableValueRange<int>(0, 20), true);
            // At the default of 1 a level-5 sorcerer has 5 points.
            SorceryPointsPerLevel = TWConfig.Bind(S, "SorceryPointsPerLevel", 1, "Sorcerer: sorcery points per character level (spent points come back on a long rest).", new AcceptableValueRange<int>(0, 10), true);
            // At 1.5 a 10-point heal becomes 15.
            BlessedHealer = TWConfig.Bind(S, "BlessedHealer", 1.5f, "Cleric Blessed Healer: multiplier of the healing the cleric's spells give.", mult, true);

            // Its own range of 2 to 40 m instead of a shared one.
            BreathRange = TWConfig.Bind(S, "BreathRange", 10f, "Dragonborn Breath Weapon: reach of the cone in metres.", new AcceptableValueRange<float>(2f, 40f), true);
            // A half-angle: the default 30 gives a cone 60 degrees wide.
            BreathAngle = TWConfig.Bind(S, "BreathAngle", 30f, "Dragonborn Breath Weapon: half-angle of the cone in degrees (the cone is twice as wide).", new AcceptableValueRange<float>(5f, 90f), true);
            BreathPower1 = TWConfig.Bind(S, "BreathPower1", 24f, "Dragonborn Breath Weapon: damage before level 6; scales with Elemental Magic and the level tier. A save halves it.", power, true);
            BreathPower6 = TWConfig.Bind(S, "BreathPower6", 40f, "Dragonborn Breath Weapon: damage from level 6 on.", power, true);
            // The default and both limits come from BreathRules, so this entry follows those
            // constants.
            BreathSeconds = TWConfig.Bind(S, "BreathSeconds", BreathRules.DefaultSeconds, "Dragonborn Breath Weapon: how long the breath sweeps; its damage lands in waves over this time.", new AcceptableValueRange<float>(BreathRules.MinSeconds, BreathRules.MaxSeconds), true);
            BreathFxFire = TWConfig.Bind(S, BreathRules.KeyFire, "", "Effect prefab of a fire breath; empty = the built-in one.");
            BreathFxCold = TWConfig.Bind(S, BreathRules.KeyCold, "", "Effect prefab of a cold breath; empty = the built-in one.");
            BreathFxLightning = TWConfig.Bind(S, BreathRules.KeyLightning, "", "Effect prefab of a lightning breath; empty = the built-in one.");
            BreathFxPoison = TWConfig.Bind(S, BreathRules.KeyPoison, "", "Effect prefab of a poison or acid breath; empty = the built-in one.");

            RageBonusMin = TWConfig.Bind(S, "RageBonusMin", 0.15f, "Barbarian Rage: melee damage bonus at weapon skill 0 (0.15 = +15%).", pct, true);
            // Both ends use pct, so the bonus can never pass +100%.
            RageBonusMax = TWConfig.Bind(S, "RageBonusMax", 0.35f, "Barbarian Rage: melee damage bonus at weapon skill 100.", pct, true);
            // At 0.5 a 40-point physical hit becomes 20.
            RageIncoming = TWConfig.Bind(S, "RageIncoming", 0.5f, "Barbarian Rage: multiplier of blunt, slash and pierce damage taken while raging.", pct, true);
            RageSeconds = TWConfig.Bind(S, "RageSeconds", 30f, "Barbarian Rage: how long a rage lasts.", secs, true);
            RecklessDealt = TWConfig.Bind(S, "RecklessDealt", 1.25f, "Barbarian Reckless Attack: multiplier of melee damage dealt.", mult, true);
            RecklessTaken = TWConfig.Bind(S, "RecklessTaken", 1.25f, "Barbarian Reckless Attack: multiplier of damage taken.", mult, true);
            RecklessSeconds = TWConfig.Bind(S, "RecklessSeconds", 12f, "Barbarian Reckless Attack: how long it lasts once turned on.", secs, true);
            // Its own range of 0 to 50 m; at 0, every attacker farther than the barbarian is
            // sensed.
            DangerSenseRange = TWConfig.Bind(S, "DangerSenseRange", 8f, "Barbarian Danger Sense: attackers farther than this (metres) are sensed in time.", new AcceptableValueRange<float>(0f, 50f), true);
            // At 0.75 a sensed attacker's 40-point hit becomes 30.
            DangerSenseMult = TWConfig.Bind(S, "DangerSenseMult", 0.75f, "Barbarian Danger Sense: multiplier of damage from a sensed (distant) attacker.", pct, true);

            SurgeDamage = TWConfig.Bind(S, "SurgeDamage", 1.5f, "Fighter Action Surge: multiplier of weapon damage while it lasts.", mult, true);
            SurgeSeconds = TWConfig.Bind(S, "SurgeSeconds", 10f, "Fighter Action Surge: how long it lasts.", secs, true);
            ExtraAttackMult = TWConfig.Bind(S, "ExtraAttackMult", 1.15f, "Extra Attack: multiplier of weapon damage.", mult, true);
            ArcheryMastery = TWConfig.Bind(S, "ArcheryMastery", 1.2f, "Ranger Archery Mastery: multiplier of ranged weapon damage.", mult, true);
            // Each style is its own multiplier; at 1.1 a 50-point arrow becomes 55.
            StyleArchery = TWConfig.Bind(S, "StyleArchery", 1.1f, "Fighting style Archery: multiplier of ranged weapon damage.", mult, true);
            StyleGreatWeapon = TWConfig.Bind(S, "StyleGreatWeapon", 1.1f, "Fighting style Great Weapon: multiplier of two-handed melee damage.", mult, true);
            StyleDueling = TWConfig.Bind(S, "StyleDueling", 1.15f, "Fighting style Dueling: multiplier of one-handed melee damage with no second weapon.", mult, true);
            StyleDefense = TWConfig.Bind(S, "StyleDefense", 0.9f, "Fighting style Defense: multiplier of damage taken while wearing armor.", pct, true);
            // 0.1 is a 10% chance; with CritMultiplier at 1.5 a 40-point hit becomes 60.
            ImprovedCritChance = TWConfig.Bind(S, "ImprovedCritChance", 0.1f, "Fighter Improved Critical: chance of a critical weapon hit.", pct, true);
            CritMultiplier = TWConfig.Bind(S, "CritMultiplier", 1.5f, "Fighter Improved Critical: damage multiplier of a critical hit.", mult, true);

            MartialPower1 = TWConfig.Bind(S, "MartialPower1", 8f, "Monk Martial Arts: extra blunt damage of an unarmed hit; scales with Unarmed and the level tier.", power, true);
            MartialPower5 = TWConfig.Bind(S, "MartialPower5", 14f, "Monk Martial Arts: extra blunt damage from level 5 on.", power, true);
            // Per two levels per its text: at level 6 the default gives 3 x 6 = 18 before scaling.
            SneakPower = TWConfig.Bind(S, "SneakPower", 6f, "Rogue Sneak Attack: extra damage per two character levels; scales with Sneak and the level tier.", power, true);
            SneakCooldown = TWConfig.Bind(S, "SneakCooldown", 4f, "Rogue Sneak Attack: seconds before it can land again.", new AcceptableValueRange<float>(0f, 60f), true);
            SneakAllyRange = TWConfig.Bind(S, "SneakAllyRange", 3f, "Rogue Sneak Attack: an ally this close (metres) to an alerted target still allows it; 0 = only unaware targets.", new AcceptableValueRange<float>(0f, 20f), true);
            // At 0.5 the caught hit is halved.
            UncannyMult = TWConfig.Bind(S, "UncannyMult", 0.5f, "Rogue Uncanny Dodge: multiplier of the hit it catches.", pct, true);
            UncannyCooldown = TWConfig.Bind(S, "UncannyCooldown", 6f, "Rogue Uncanny Dodge: seconds before it can catch another hit.", new AcceptableValueRange<float>(0f, 120f), true);

            SmiteBase = TWConfig.Bind(S, "SmiteBase", 20f, "Paladin Divine Smite: radiant power; each melee hit while the smite lasts adds SmiteHitFraction of it. Scales with Faith and the level tier.", power, true);
            SmiteVsUndead = TWConfig.Bind(S, "SmiteVsUndead", 10f, "Paladin Divine Smite: extra radiant power against undead and fiends.", power, true);
            SmiteSeconds = TWConfig.Bind(S, "SmiteSeconds", 10f, "Paladin Divine Smite: how long the weapon stays charged.", secs, true);
            SmiteCost = TWConfig.Bind(S, "SmiteCost", 2, "Paladin Divine Smite: spell points it costs.", new AcceptableValueRange<int>(0, 20), true);
            // At 0.1, a 50-point hit on a protected player becomes 45.
            AuraReduction = TWConfig.Bind(S, "AuraReduction", 0.1f, "Paladin Aura of Protection: share of damage the paladin and nearby players do not take.", pct, true);
            AuraRange = TWConfig.Bind(S, "AuraRange", 6f, "Paladin Aura of Protection: radius in metres that reaches other players.", new AcceptableValueRange<float>(0f, 30f), true);

            // Adds to ImprovedCritChance per its text: 0.05 plus 0.1 gives 0.15 for a Half-Orc
            // fighter with Improved Critical.
            SavageChance = TWConfig.Bind(S, "SavageChance", 0.05f, "Half-Orc Savage Attacks: chance of a critical weapon hit (adds to Improved Critical).", pct, true);
            SavageMult = TWConfig.Bind(S, "SavageMult", 2f, "Half-Orc Savage Attacks: damage multiplier of a critical hit.", mult, true);
            GnomeCunning = TWConfig.Bind(S, "GnomeCunning", 0.75f, "Gnome Cunning: multiplier of fire, frost, lightning and spirit damage from creatures.", pct, true);
            LuckyChance = TWConfig.Bind(S, "LuckyChance", 0.05f, "Halfling Lucky: chance that a hit misses entirely.", pct, true);
            // At 0.2 a player with 200 max health triggers it on hits of 40 or more.
            StoneEndThreshold = TWConfig.Bind(S, "StoneEndThreshold", 0.2f, "Goliath Stone's Endurance: a hit of at least this share of max health triggers it.", pct, true);
            StoneEndPower = TWConfig.Bind(S, "StoneEndPower", 12f, "Goliath Stone's Endurance: damage it takes off; scales with Blocking and the level tier.", power, true);
            // At a CON modifier of +2 the default takes 6 more off.
            StoneEndPerCon = TWConfig.Bind(S, "StoneEndPerCon", 3f, "Goliath Stone's Endurance: extra damage taken off per CON modifier point.", new AcceptableValueRange<float>(0f, 50f), true);
            DraconicHpPerLevel = TWConfig.Bind(S, "DraconicHpPerLevel", 1f, "Sorcerer Draconic Resilience: extra max health per character level.", new AcceptableValueRange<float>(0f, 20f), true);
            TranceSpeed = TWConfig.Bind(S, "TranceSpeed", 2f, "Elf Trance: how much faster an elf finishes a short rest.", new AcceptableValueRange<float>(1f, 10f), true);

            // At 0.5 the radius is half size at Farming 0, rising to full size at Farming 100.
            GrowthMinFactor = TWConfig.Bind(S, "GrowthMinFactor", 0.5f, "Druid Wild Growth: radius factor at Farming 0 (it reaches 1 at Farming 100).", pct, true);
            GrowthBaseRadius = TWConfig.Bind(S, "GrowthBaseRadius", 10f, "Druid Wild Growth: base radius in metres.", new AcceptableValueRange<float>(1f, 100f), true);
            // A druid whose highest castable spell is level 3 gets 3 x 2 = 6 m on top of the 10 m
            // base.
            GrowthPerSlot = TWConfig.Bind(S, "GrowthPerSlot", 2f, "Druid Wild Growth: extra radius per level of the highest spell the druid can cast.", new AcceptableValueRange<float>(0f, 20f), true);
            GrowthMaxPlants = TWConfig.Bind(S, "GrowthMaxPlants", 40, "Druid Wild Growth: most plants grown by one cast (picked bushes are not limited).", new AcceptableValueRange<int>(1, 500), true);
        }
    }
}
