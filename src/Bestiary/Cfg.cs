/*
 * Declares and binds the Bestiary section's BepInEx configuration entries: creature ability
 * strengths and durations, group-spawn composition, mimic odds, the troll regeneration rate, the
 * Owlbear's client-side look and the faction-rules switch. Bind creates every entry through
 * TWConfig.Bind and stores it in a static field, and BindOwlbearLook adds the look entries as its
 * last step before the faction switch. The rest of the Bestiary reads these fields, so they are
 * null until Bind has run.
 */
using BepInEx.Configuration;
using FennoTia.Core;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Every ConfigEntry field below stays null until Bind (or, for the Owlbear look fields,
    /// BindOwlbearLook) assigns it, so reading one earlier would throw a NullReferenceException.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Every entry in this class is created under this one section name, which is passed as the
        /// first argument to each TWConfig.Bind call.
        /// </summary>
        public const string Section = "Bestiary";

        /// <summary>
        /// RootSpeedFactor is the one speed multiplier shared by all three rooting creatures; the
        /// three root entries after it only set how long each creature's root lasts.
        /// </summary>
        public static ConfigEntry<float> RootSpeedFactor;
        public static ConfigEntry<float> VineBlightRootSeconds;
        public static ConfigEntry<float> OwlbearRootSeconds;
        public static ConfigEntry<float> MimicRootSeconds;
        /// <summary>
        /// The Stirge bleed is set by a duration and a rate; with the defaults 4 s × 1.5 per
        /// second, a hit drains about 6 HP in total.
        /// </summary>
        public static ConfigEntry<float> StirgeBleedSeconds;
        public static ConfigEntry<float> StirgeBleedPerSecond;
        /// <summary>
        /// Drained stacks each take DrainPercentPerStack of max HP, capped at DrainMaxStacks; the
        /// defaults 10 and 3 cap the loss at 30%.
        /// </summary>
        public static ConfigEntry<float> DrainPercentPerStack;
        public static ConfigEntry<int> DrainMaxStacks;
        /// <summary>
        /// The four charm entries (interval, range, slow, duration) configure one Dryad ability
        /// together, as the four rally entries below do for the Bandit Captain.
        /// </summary>
        public static ConfigEntry<float> CharmInterval;
        public static ConfigEntry<float> CharmRange;
        public static ConfigEntry<float> CharmSlow;
        public static ConfigEntry<float> CharmSeconds;
        public static ConfigEntry<float> RallyInterval;
        public static ConfigEntry<float> RallyRadius;
        public static ConfigEntry<float> RallyDamageBonus;
        public static ConfigEntry<float> RallySeconds;
        /// <summary>
        /// Dash chance is a 0-1 probability per landed melee hit, and the dash length is in metres.
        /// </summary>
        public static ConfigEntry<float> GoblinDashChance;
        public static ConfigEntry<float> GoblinDashMeters;
        /// <summary>
        /// Group settings: Min/Max give the number of extra members beside the first spawn, and the
        /// chance entries pick special members among those extras.
        /// </summary>
        public static ConfigEntry<int> BanditGroupExtraMin;
        public static ConfigEntry<int> BanditGroupExtraMax;
        public static ConfigEntry<float> BanditArcherChance;
        public static ConfigEntry<float> BanditCaptainChance;
        public static ConfigEntry<int> GoblinGroupExtraMin;
        public static ConfigEntry<int> GoblinGroupExtraMax;
        public static ConfigEntry<float> BugbearGroupChance;
        public static ConfigEntry<float> MimicChance;
        /// <summary>
        /// The Owlbear look entries are bound in BindOwlbearLook; offset and tint are plain strings
        /// holding comma-separated numbers, so their parsing lives wherever they are read.
        /// </summary>
        public static ConfigEntry<bool> OwlbearLook;
        public static ConfigEntry<float> OwlbearHeadScale;
        public static ConfigEntry<string> OwlbearHeadOffset;
        public static ConfigEntry<float> OwlbearHeadPitch;
        public static ConfigEntry<float> OwlbearHeadShrink;
        public static ConfigEntry<bool> OwlbearAccents;
        public static ConfigEntry<bool> OwlbearBearFur;
        public static ConfigEntry<string> OwlbearBodyTint;
        public static ConfigEntry<bool> FactionRulesEnabled;

        /// <summary>
        /// Creates all Bestiary entries, each with its key, default, description and, for numbers,
        /// an AcceptableValueRange; BepInEx clamps values outside a range into it.
        /// </summary>
        public static void Bind()
        {
            // Range 0 to 1: the factor multiplies movement speed, so the default 0.1 leaves 10%
            // speed and 1 leaves speed unchanged.
            RootSpeedFactor = TWConfig.Bind(Section, "RootSpeedFactor", 0.1f,
                "Movement speed multiplier while Rooted (Vine Blight, Owlbear, Mimic hits). 0.1 = 10% speed, 1 = no effect.",
                new AcceptableValueRange<float>(0f, 1f), true);
            // All three root durations share the range 0 to 10 seconds; 0 is allowed by the range.
            VineBlightRootSeconds = TWConfig.Bind(Section, "VineBlightRootSeconds", 1.5f,
                "Seconds a Vine Blight hit roots its target. A root that is still running is not extended.",
                new AcceptableValueRange<float>(0f, 10f), true);
            OwlbearRootSeconds = TWConfig.Bind(Section, "OwlbearRootSeconds", 1f,
                "Seconds an Owlbear hit roots its target (grapple).",
                new AcceptableValueRange<float>(0f, 10f), true);
            MimicRootSeconds = TWConfig.Bind(Section, "MimicRootSeconds", 1.5f,
                "Seconds a Mimic bite roots its target (sticky).",
                new AcceptableValueRange<float>(0f, 10f), true);
            StirgeBleedSeconds = TWConfig.Bind(Section, "StirgeBleedSeconds", 4f,
                "Duration of the blood-drain damage over time a Stirge hit applies.",
                new AcceptableValueRange<float>(0f, 30f), true);
            StirgeBleedPerSecond = TWConfig.Bind(Section, "StirgeBleedPerSecond", 1.5f,
                "Damage per second of the Stirge blood drain (ignores armor, like poison).",
                new AcceptableValueRange<float>(0f, 50f), true);
            // The key is prefixed "Specter" while the field name is not; the key string is what
            // appears in the config file.
            DrainPercentPerStack = TWConfig.Bind(Section, "SpecterDrainPercentPerStack", 10f,
                "Percent of max HP removed per Drained stack (Specter hits) until the next long rest.",
                new AcceptableValueRange<float>(0f, 50f), true);
            // An int range of 1 to 9, so at least one stack can always be applied.
            DrainMaxStacks = TWConfig.Bind(Section, "SpecterDrainMaxStacks", 3,
                "Maximum Drained stacks.",
                new AcceptableValueRange<int>(1, 9), true);
            // Intervals have a floor of 1 second, so the charm and rally timers cannot be set to
            // 0.
            CharmInterval = TWConfig.Bind(Section, "DryadCharmInterval", 12f,
                "Seconds between two Dryad charm attempts.",
                new AcceptableValueRange<float>(1f, 120f), true);
            CharmRange = TWConfig.Bind(Section, "DryadCharmRange", 20f,
                "Maximum distance (m) from the Dryad to its target for a charm.",
                new AcceptableValueRange<float>(1f, 60f), true);
            CharmSlow = TWConfig.Bind(Section, "DryadCharmSlow", 0.5f,
                "Movement speed multiplier while Charmed (0.5 = slowed by 50%).",
                new AcceptableValueRange<float>(0f, 1f), true);
            CharmSeconds = TWConfig.Bind(Section, "DryadCharmSeconds", 3f,
                "Duration of the charm slow.",
                new AcceptableValueRange<float>(0f, 30f), true);
            RallyInterval = TWConfig.Bind(Section, "CaptainRallyInterval", 15f,
                "Seconds between two Bandit Captain rallies (only while the captain has a target).",
                new AcceptableValueRange<float>(1f, 120f), true);
            RallyRadius = TWConfig.Bind(Section, "CaptainRallyRadius", 15f,
                "Radius (m) in which the Bandit Captain rallies other bandits.",
                new AcceptableValueRange<float>(1f, 60f), true);
            // Stored as a fraction, not a percent: 0.2 means +20% and the upper bound 3 means
            // +300%.
            RallyDamageBonus = TWConfig.Bind(Section, "CaptainRallyDamageBonus", 0.2f,
                "Damage bonus of a rallied bandit (0.2 = +20%).",
                new AcceptableValueRange<float>(0f, 3f), true);
            RallySeconds = TWConfig.Bind(Section, "CaptainRallySeconds", 8f,
                "Duration of the rally bonus.",
                new AcceptableValueRange<float>(1f, 60f), true);
            GoblinDashChance = TWConfig.Bind(Section, "GoblinDashChance", 0.3f,
                "Chance (0-1) that a Goblin dashes back after landing a melee hit (Nimble Escape).",
                new AcceptableValueRange<float>(0f, 1f), true);
            GoblinDashMeters = TWConfig.Bind(Section, "GoblinDashMeters", 3f,
                "Approximate length (m) of the Goblin dash.",
                new AcceptableValueRange<float>(0f, 12f), true);
            // The Min and Max pairs for bandits and goblins are bound independently, each limited
            // to 0 to 8.
            BanditGroupExtraMin = TWConfig.Bind(Section, "BanditGroupExtraMin", 1,
                "A natural bandit spawn brings this many (min) extra bandits along (group size = 1 + extras).",
                new AcceptableValueRange<int>(0, 8), true);
            BanditGroupExtraMax = TWConfig.Bind(Section, "BanditGroupExtraMax", 3,
                "... and at most this many extra bandits.",
                new AcceptableValueRange<int>(0, 8), true);
            BanditArcherChance = TWConfig.Bind(Section, "BanditArcherChance", 0.35f,
                "Chance that an extra bandit in a group is an Archer.",
                new AcceptableValueRange<float>(0f, 1f), true);
            // The captain takes the slot of one extra bandit, so it does not enlarge the group.
            BanditCaptainChance = TWConfig.Bind(Section, "BanditCaptainChance", 0.25f,
                "Chance that a bandit group gets a Captain (replaces one extra bandit).",
                new AcceptableValueRange<float>(0f, 1f), true);
            GoblinGroupExtraMin = TWConfig.Bind(Section, "GoblinGroupExtraMin", 1,
                "A natural goblin spawn brings this many (min) extra goblins along.",
                new AcceptableValueRange<int>(0, 8), true);
            GoblinGroupExtraMax = TWConfig.Bind(Section, "GoblinGroupExtraMax", 4,
                "... and at most this many extra goblins.",
                new AcceptableValueRange<int>(0, 8), true);
            BugbearGroupChance = TWConfig.Bind(Section, "BugbearGroupChance", 0.15f,
                "Chance that a goblin group is led by a Bugbear (replaces one extra goblin). Scaled by BugbearSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f), true);
            // Per the description, the mimic roll comes from the chest's ID, so every client
            // reaches the same answer for a given chest.
            MimicChance = TWConfig.Bind(Section, "MimicChance", 0.1f,
                "Chance that a forest-crypt treasure chest is a Mimic. Decided per chest (deterministic from its ID), so a chest is a mimic or not for everybody. Scaled by MimicSpawnMultiplier.",
                new AcceptableValueRange<float>(0f, 1f), true);
            // This value is stored on TW_TrollRegen rather than in a Cfg field, so the
            // regeneration code reads it there; it too is assigned only when Bind runs.
            TW_TrollRegen.RegenPerSecond = TWConfig.Bind(Section, "TrollRegenPerSecond", 5f,
                "HP per second a Troll regenerates unless it took fire or poison damage in the last 6 s.",
                new AcceptableValueRange<float>(0f, 100f), true);
            // The look entries are bound partway through, after the spawn entries and before the
            // faction switch.
            BindOwlbearLook();
            // A bool entry, so it is bound without a value range; like every gameplay entry here
            // it passes true as the last argument.
            FactionRulesEnabled = TWConfig.Bind(Section, "FactionRules", true,
                "Icewindheim humanoid NPCs (bandits, goblins, bugbears) are hostile to players, tamed creatures and player summons and ignore every other monster (and are ignored by them). Turn off to fall back to vanilla faction rules.",
                true);
        }

        /// <summary>
        /// Binds only the Owlbear look entries; each passes false as the last argument, and their
        /// descriptions mark them as visual only for this client.
        /// </summary>
        internal static void BindOwlbearLook()
        {
            OwlbearLook = TWConfig.Bind(Section, "OwlbearLook", true,
                "Owlbears get an owl head and a feathered mantle instead of the bear head (visual only, this client). Applies to newly spawned Owlbears.",
                false);
            OwlbearHeadScale = TWConfig.Bind(Section, "OwlbearHeadScale", 1f,
                "Size of the owl head and mantle (1 = as modelled for the bear's size). Applies to newly spawned Owlbears; 'tw_bestiary owlhead refresh' rebuilds nearby ones.",
                new AcceptableValueRange<float>(0.5f, 2f), false);
            // Free text with no range; the description says unparsable text counts as "0,0,0".
            OwlbearHeadOffset = TWConfig.Bind(Section, "OwlbearHeadOffset", "0,0,0",
                "Owl head offset in metres as 'x,y,z' in the bear's head-bone frame (for tuning the fit). Invalid text counts as 0,0,0.",
                false);
            OwlbearHeadPitch = TWConfig.Bind(Section, "OwlbearHeadPitch", 0f,
                "Owl head pitch in degrees around the head bone's x axis (for tuning the fit).",
                new AcceptableValueRange<float>(-45f, 45f), false);
            // The lower bound of 0.001 keeps the factor above zero, which the description needs so
            // that the head bone's matrices stay valid.
            OwlbearHeadShrink = TWConfig.Bind(Section, "OwlbearHeadShrink", 0.02f,
                "Scale factor applied to the bear's own head bone to hide its mesh (small but not zero, so the bone matrices stay valid).",
                new AcceptableValueRange<float>(0.001f, 1f), false);
            OwlbearAccents = TWConfig.Bind(Section, "OwlbearAccents", true,
                "A few owl feathers on the Owlbear's front legs and along its back (visual only, this client). Applies to newly spawned Owlbears; 'tw_bestiary owlhead refresh' rebuilds nearby ones.",
                false);
            OwlbearBearFur = TWConfig.Bind(Section, "OwlbearBearFur", false,
                "Show the bear's own fur cards on the Owlbear (the flat fur polygons on its neck, back and legs). Off by default: the owl look hides them and keeps a few feathers instead (visual only, this client).",
                false);
            // The default "1.00,0.85,0.62" slightly reduces green and more strongly reduces blue;
            // "1,1,1" leaves the bear's colours unchanged.
            OwlbearBodyTint = TWConfig.Bind(Section, "OwlbearBodyTint", "1.00,0.85,0.62",
                "Colour multiplier (r,g,b, linear, 0 to 2 each) for the Owlbear's bear body so it sits closer to the owl feathers' warm browns. 1,1,1 leaves the bear's own colours. Visual only, this client. Applies to newly spawned Owlbears; 'tw_bestiary owlhead refresh' rebuilds nearby ones.",
                false);
        }
    }
}
