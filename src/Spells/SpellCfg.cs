/*
 * Declares and binds the "Spells" configuration settings. Casting cost and timing, projectiles,
 * impact delays, status effects, Mage Armor and Shield visuals, and summons are each held in a
 * static ConfigEntry field that other code reads through .Value. Init binds every entry once,
 * guarded by a flag. It then runs a one-time migration keyed on a revision number kept in the
 * "Core" section, and rebuilds the spell description text. A SettingChanged handler on the config
 * file reruns that rebuild after any setting edit, so descriptions follow runtime changes. Every
 * field stays null until Init has run, so readers must come after it.
 */
using BepInEx.Configuration;
using FennoTia.Core;
namespace FennoTia.Spells;
/// <summary>
/// Static holder with no instance state: every setting lives in a static field assigned once inside
/// Init.
/// </summary>
internal static class SpellCfg
{
    /// <summary>
    /// Section name for every entry bound here except ConfigRevision, which is bound under "Core".
    /// </summary>
    private const string S = "Spells";
    /// <summary>
    /// Spell power scaling settings: a per-MAG-modifier bonus, the Wizard mastery multiplier and
    /// the Sorcerer per-modifier affinity bonus.
    /// </summary>
    public static ConfigEntry<float> MagPerMod, ArcaneMasteryMult, ElementalAffinityPerMod;
    public static ConfigEntry<float> StaminaBase, CantripSharedCooldown;
    /// <summary>
    /// Internal, unlike its neighbours. It holds the migration step last applied and is read and
    /// written only by the migration block in Init.
    /// </summary>
    internal static ConfigEntry<int> ConfigRevision;
    /// <summary>
    /// Cost and timing knobs. A stamina cost per spell level sits beside StaminaBase, and the three
    /// multipliers scale all cooldowns and cast times.
    /// </summary>
    public static ConfigEntry<float> StaminaPerLevel, GlobalCooldown, CooldownScale, CastTimeScale;
    public static ConfigEntry<bool> CastAnimation;
    public static ConfigEntry<float> AimAssistDegrees;
    public static ConfigEntry<float> ProjectileSpeed, HomingTurnBase, HomingTurnNear;
    /// <summary>
    /// Comma-separated spellId:speed pairs. With the defaults, magic_missile flies at 12 m/s, and a
    /// spell missing from the list uses ProjectileSpeed (28 m/s).
    /// </summary>
    public static ConfigEntry<string> ProjectileSpeeds;
    /// <summary>
    /// Both strings use spellId:value pairs. A value is a number of seconds or the word auto.
    /// </summary>
    public static ConfigEntry<string> ImpactDelays, ImpactFxAdvance;
    public static ConfigEntry<float> MaxImpactDelay;
    public static ConfigEntry<float> HealStreamSeconds, HealPulseSeconds;
    public static ConfigEntry<string> HealVisuals;
    public static ConfigEntry<bool> LogCasts;
    /// <summary>
    /// Concentration settings. For example, with CON mod 2 and proficiency 2, the chance is 0.5 +
    /// 0.05 × 4 = 0.7; taking 30 damage on 100 max HP lowers it to 0.4, and the result is kept
    /// between ConcMin 0.1 and ConcMax 0.95.
    /// </summary>
    public static ConfigEntry<float> ConcBase, ConcPerPoint, ConcMin, ConcMax;
    public static ConfigEntry<int> LegendaryResistances;
    /// <summary>
    /// Tunables for per-spell effects, bound one by one in Init with their own ranges. Incoming
    /// multipliers below 1 reduce damage taken, and slows are fractions of movement speed removed.
    /// </summary>
    public static ConfigEntry<float> RadiantTrueShare, ThunderPush, RepellingBlastPush, MeleeStagger,
        NecroticNoHealSeconds, AcidCorrodeSeconds, AcidCorrodeBonus, BlessDamage, ShieldIncoming,
        ShieldOfFaithIncoming, BarkskinIncoming, FaerieFireIncoming, GuidingBoltBonus, MockeryDamageMult,
        MageArmorArmor, MageArmorPerSpellLevel, MageArmorSkillFloor, MageArmorHours,
        HasteMove, HasteAttack, HasteStaminaRegen, LethargySeconds, LethargySlow,
        RayOfFrostSlow, SpikeGrowthSlow, SpiritGuardiansSlow, WebSlow, RootSeconds, SleepHpPerPoolPoint, WetLightningBonus,
        LightRange, ZoneTick, FlamingSphereSpeed, SpiritualWeaponInterval, TeleportWallMargin,
        ShieldBubbleRadius, ShieldBubbleOpacity, MageArmorShellOpacity;
    /// <summary>
    /// Three comma lists ordered by biome. The defaults hold eight numbers each, one per armor
    /// biome.
    /// </summary>
    public static ConfigEntry<string> MageArmorAnchors, MageArmorCaps, MageArmorBiomeLevels;
    public static ConfigEntry<bool> ShieldBubble, MageArmorShell, MageArmorShellLocalOnly;
    public static ConfigEntry<UnityEngine.Color> ShieldBubbleColor;
    public static ConfigEntry<string> MageArmorHelm;
    public static ConfigEntry<string> MageArmorHelmPrefab;
    /// <summary>
    /// Integer counts: Goodberries made per cast and the number of Animate Dead skeletons kept at
    /// once.
    /// </summary>
    public static ConfigEntry<int> GoodberryCount, SkeletonMax;
    public static ConfigEntry<float> GoodberryHeal, GoodberrySeconds, SummonSkillFactor;
    /// <summary>
    /// Set on the first Init call and never cleared. Later calls therefore neither rebind entries
    /// nor add a second SettingChanged handler.
    /// </summary>
    private static bool _bound;

    public static void Init()
    {
        // The flag is set before any binding, so a nested or repeated call returns at once.
        if (_bound) return;
        _bound = true;
        // Shared 0–1 range for every setting that is a fraction or a chance.
        var pct = new AcceptableValueRange<float>(0f, 1f);
        // With the default 0.05, a MAG modifier of +3 gives +15% damage and healing.
        MagPerMod = TWConfig.Bind(S, "MagBonusPerMod", 0.05f, "Spell damage and healing bonus per MAG modifier point (0.05 = +5%).", new AcceptableValueRange<float>(0f, 0.5f));
        ArcaneMasteryMult = TWConfig.Bind(S, "WizardArcaneMasteryMult", 1.2f, "Damage multiplier of the Wizard's arcane_mastery feature.", new AcceptableValueRange<float>(1f, 3f));
        ElementalAffinityPerMod = TWConfig.Bind(S, "SorcererAffinityPerMod", 0.05f, "Sorcerer elemental_affinity: extra damage per MAG modifier when the spell matches the draconic element.", new AcceptableValueRange<float>(0f, 0.5f));
        CantripSharedCooldown = TWConfig.Bind(S, "CantripSharedCooldown", 1.5f, "Shared recovery of the seven attack cantrips.", new AcceptableValueRange<float>(0f, 60f));
        StaminaBase = TWConfig.Bind(S, "StaminaBase", 6f, "Stamina every cast costs.", new AcceptableValueRange<float>(0f, 100f));
        StaminaPerLevel = TWConfig.Bind(S, "StaminaPerSpellLevel", 2f, "Extra stamina per spell level.", new AcceptableValueRange<float>(0f, 50f));
        GlobalCooldown = TWConfig.Bind(S, "GlobalCooldown", 0.6f, "Seconds after any cast before the next cast.", new AcceptableValueRange<float>(0f, 10f));
        CooldownScale = TWConfig.Bind(S, "CooldownScale", 1f, "Multiplier on all spell cooldowns.", new AcceptableValueRange<float>(0f, 10f));
        // A lower bound of 0 is allowed, which makes every cast instant.
        CastTimeScale = TWConfig.Bind(S, "CastTimeScale", 1f, "Multiplier on all cast times (0 = every spell is instant).", new AcceptableValueRange<float>(0f, 10f));
        CastAnimation = TWConfig.Bind(S, "CastAnimation", true, "Play the vanilla staff cast animation while casting (the animation moves the arms even without a staff).", false);
        AimAssistDegrees = TWConfig.Bind(S, "AimAssistDegrees", 7f, "Single-target spells pick the enemy within this angle of the crosshair when nothing is hit exactly.", new AcceptableValueRange<float>(0f, 45f));
        ProjectileSpeed = TWConfig.Bind(S, "ProjectileSpeed", 28f, "Speed (m/s) of bolt-like projectiles for spells not listed in ProjectileSpeeds.", new AcceptableValueRange<float>(5f, 200f));
        ProjectileSpeeds = TWConfig.Bind(S, "ProjectileSpeeds", "magic_missile:12,fireball:22,fire_bolt:28,guiding_bolt:28,scorching_ray:30,eldritch_blast:32", "Per-spell projectile speed in m/s, spellId:speed pairs separated by commas. Unlisted spells use ProjectileSpeed; bad entries are ignored.");
        // Turn rate is base + near / max(distance, 1). With the defaults, a dart 4 m away turns at
        // 3 + 12/4 = 6 rad/s. At 0.5 m the distance is raised to 1, giving 15 rad/s.
        HomingTurnBase = TWConfig.Bind(S, "HomingTurnBase", 3f, "Magic Missile darts: turn rate (rad/s) far from the target. Turn rate = base + near / max(distance, 1).", new AcceptableValueRange<float>(0f, 30f));
        HomingTurnNear = TWConfig.Bind(S, "HomingTurnNear", 12f, "Magic Missile darts: extra turn rate (rad/s) at one metre, falling off with distance. See HomingTurnBase.", new AcceptableValueRange<float>(0f, 100f));
        // Every listed spell defaults to auto. Whatever a value resolves to is limited by
        // MaxImpactDelay, which defaults to 0.4 s.
        ImpactDelays = TWConfig.Bind(S, "ImpactDelays", "thunderwave:auto,burning_hands:auto,fireball:auto,lightning_bolt:auto,call_lightning:auto,entangle:auto,moonbeam:auto,spirit_guardians:auto,bless:auto,haste:auto,aid:auto,shield_of_faith:auto,barkskin:auto,mass_healing_word:auto,cure_wounds:auto,shield:auto,mage_armor:auto", "Per-spell seconds between the cast effect appearing and its damage, status or heal landing, spellId:value pairs separated by commas. A value is seconds (0 = the same frame) or the word auto, which reads when the effect first shows anything from the effect prefab's own particle data. Each value is capped by MaxImpactDelay; bad entries are ignored.");
        // The 0–2 s range bounds the cap itself, so no configured delay can exceed 2 s.
        MaxImpactDelay = TWConfig.Bind(S, "MaxImpactDelay", 0.4f, "Longest impact delay any spell may use (seconds), so gameplay stays snappy.", new AcceptableValueRange<float>(0f, 2f));
        // Lists the same spells as ImpactDelays by default. auto skips only the part of an
        // effect's visible time that lies beyond MaxImpactDelay.
        ImpactFxAdvance = TWConfig.Bind(S, "ImpactFxAdvance", "thunderwave:auto,burning_hands:auto,fireball:auto,lightning_bolt:auto,call_lightning:auto,entangle:auto,moonbeam:auto,spirit_guardians:auto,bless:auto,haste:auto,aid:auto,shield_of_faith:auto,barkskin:auto,mass_healing_word:auto,cure_wounds:auto,shield:auto,mage_armor:auto", "Per-spell seconds of an effect's wind-up to skip (the effect spawns already that far along), spellId:value pairs; a value is seconds or auto (the effect's visible time beyond MaxImpactDelay). For effects that peak later than MaxImpactDelay. Empty = none.");
        // Range 0.1–1 s. A self-cast skips the stream whatever this value is.
        HealStreamSeconds = TWConfig.Bind(S, "HealStreamSeconds", 0.3f, "Seconds the Cure Wounds / Lesser Restoration / Lay on Hands light stream takes to travel from the caster's hand to another target. With ImpactDelays on auto, the heal lands when it arrives (not capped by MaxImpactDelay). A self-cast has no stream and lands at once.", new AcceptableValueRange<float>(0.1f, 1f));
        // Each ally's heal time scales with its distance. With the defaults, an ally halfway to
        // the edge of the radius is healed after 0.35 × 0.5 = 0.175 s.
        HealPulseSeconds = TWConfig.Bind(S, "HealPulseSeconds", 0.35f, "Seconds the Mass Healing Word ring takes to expand from the caster's feet to the spell radius. With ImpactDelays on auto, each ally is healed when the ring reaches it (seconds x distance / radius).", new AcceptableValueRange<float>(0.1f, 1.5f));
        // BepInEx's AcceptableValueList limits the value to the strings in
        // HealFxRules.VisualsChoices, and "Built" is the default.
        HealVisuals = TWConfig.Bind(S, "HealVisuals", "Built", "Which healing visuals YOU see (not synced, every player chooses): Built = the new light motes, column, ring and aura; Vanilla = the old one-shot flash (vfx_HealthUpgrade / vfx_Potion_health_medium) with no stream or ring; Both = the new visuals plus the old flash when they arrive. Timing follows the CASTER's own setting (the caster applies the heal, so nothing can desync): with Vanilla the heal lands exactly as before (ImpactDelays auto = the old effect's own timing, no stream or ring wait); with Built or Both it lands when the stream or ring arrives. A number in ImpactDelays wins over both.", new AcceptableValueList<string>(HealFxRules.VisualsChoices), false);
        LogCasts = TWConfig.Bind(S, "LogCasts", false, "Log every cast (damage dealt, targets) at Info level.", false);
        ConcBase = TWConfig.Bind(S, "ConcentrationBase", 0.5f, "Chance to keep concentration = base + perPoint x (CON mod + proficiency) - damage / max HP.", pct);
        ConcPerPoint = TWConfig.Bind(S, "ConcentrationPerPoint", 0.05f, "See ConcentrationBase.", pct);
        ConcMin = TWConfig.Bind(S, "ConcentrationMin", 0.1f, "Lowest chance to keep concentration.", pct);
        ConcMax = TWConfig.Bind(S, "ConcentrationMax", 0.95f, "Highest chance to keep concentration.", pct);
        LegendaryResistances = TWConfig.Bind(S, "LegendaryResistances", 3, "Hard crowd control (fear, root) a boss shrugs off per in-game day.", new AcceptableValueRange<int>(0, 20));
        // With the default 0.5, a 20-point radiant hit becomes 10 generic damage that ignores
        // resistance plus 10 spirit damage.
        RadiantTrueShare = TWConfig.Bind(S, "RadiantTrueShare", 0.5f, "Radiant damage is spirit damage, but 90 of the 163 vanilla creatures are immune to spirit (all of Boar, Deer, Greydwarf, Troll, Dverger ...). This fraction of it is resist-proof generic damage so radiant spells still work on them; undead keep their spirit weakness on the rest.", pct);
        ThunderPush = TWConfig.Bind(S, "ThunderPushForce", 80f, "Knockback force of thunder damage (Thunderwave).", new AcceptableValueRange<float>(0f, 500f));
        RepellingBlastPush = TWConfig.Bind(S, "RepellingBlastPush", 120f, "Knockback force of an Eldritch Blast beam for a Warlock with the repelling_blast invocation.", new AcceptableValueRange<float>(0f, 500f));
        MeleeStagger = TWConfig.Bind(S, "ShockingGraspStagger", 2.5f, "Stagger multiplier of Shocking Grasp.", new AcceptableValueRange<float>(0f, 20f));
        NecroticNoHealSeconds = TWConfig.Bind(S, "NecroticNoHealSeconds", 4f, "Seconds a necrotic hit (Chill Touch) stops the target from healing.", new AcceptableValueRange<float>(0f, 60f));
        AcidCorrodeSeconds = TWConfig.Bind(S, "AcidCorrodeSeconds", 6f, "Seconds an acid hit corrodes the target's armor.", new AcceptableValueRange<float>(0f, 60f));
        AcidCorrodeBonus = TWConfig.Bind(S, "AcidCorrodeBonus", 0.15f, "Physical damage taken bonus while corroded (0.15 = +15%).", new AcceptableValueRange<float>(0f, 2f));
        BlessDamage = TWConfig.Bind(S, "BlessDamageMult", 1.15f, "Damage multiplier of a blessed creature.", new AcceptableValueRange<float>(1f, 3f));
        ShieldIncoming = TWConfig.Bind(S, "ShieldIncomingMult", 0.5f, "Damage taken multiplier under the Shield spell.", pct);
        ShieldOfFaithIncoming = TWConfig.Bind(S, "ShieldOfFaithIncomingMult", 0.8f, "Damage taken multiplier under Shield of Faith.", pct);
        BarkskinIncoming = TWConfig.Bind(S, "BarkskinIncomingMult", 0.75f, "Damage taken multiplier under Barkskin.", pct);
        FaerieFireIncoming = TWConfig.Bind(S, "FaerieFireIncomingMult", 1.2f, "Damage taken multiplier of a creature outlined by Faerie Fire.", new AcceptableValueRange<float>(1f, 3f));
        GuidingBoltBonus = TWConfig.Bind(S, "GuidingBoltBonus", 0.25f, "Extra damage of the next hit on a creature hit by Guiding Bolt.", new AcceptableValueRange<float>(0f, 3f));
        MockeryDamageMult = TWConfig.Bind(S, "MockeryDamageMult", 0.7f, "Damage dealt multiplier of a creature under Vicious Mockery.", pct);
        // MageArmorAnchors, MageArmorCaps and MageArmorBiomeLevels are parallel lists, so position
        // N in each refers to the same biome.
        MageArmorAnchors = TWConfig.Bind(S, "MageArmorAnchors", "6,21,33,45,63,72,99,115", "Minimum-armor anchors by biome, Meadows through Deep North.");
        MageArmorCaps = TWConfig.Bind(S, "MageArmorCaps", "6,24,42,60,78,96,114,130", "Heavy armor caps by biome, Meadows through Deep North.");
        MageArmorBiomeLevels = TWConfig.Bind(S, "MageArmorBiomeLevels", "1,3,5,7,10,13,16,19", "Starting character levels of the eight armor biomes.");
        // Added for each highest spell level above one; at spell level 3 the default adds 2 × 0.03
        // = 0.06.
        MageArmorPerSpellLevel = TWConfig.Bind(S, "MageArmorPerSpellLevel", 0.03f, "Minimum-armor bonus per highest spell level above one.", new AcceptableValueRange<float>(0f, 1f));
        MageArmorSkillFloor = TWConfig.Bind(S, "MageArmorSkillFloor", 0.6f, "Minimum fraction of anchor at Blood Magic zero.", new AcceptableValueRange<float>(0f, 1f));
        // At the vanilla 20-minute day, the default 8 hours gives 8 / 24 × 1200 s = 400 s.
        MageArmorHours = TWConfig.Bind(S, "MageArmorHours", 8f, "In-game hours Mage Armor lasts from casting, on the world clock: hours / 24 x the day length (8 = 400 s real time at the vanilla 20-minute day). A skipped night uses it up; recasting refreshes it; death ends it.", new AcceptableValueRange<float>(1f, 72f));
        // Still bound because the migration below reads it and writes its result back.
        MageArmorArmor = TWConfig.Bind(S, "MageArmorArmor", 10f, "Unused since CHANGE-4. Retained for config compatibility; use MageArmorAnchors and MageArmorCaps.", new AcceptableValueRange<float>(0f, 200f));
        HasteMove = TWConfig.Bind(S, "HasteMoveSpeed", 0.5f, "Haste: movement speed bonus (0.5 = +50%).", new AcceptableValueRange<float>(0f, 3f));
        HasteAttack = TWConfig.Bind(S, "HasteAttackSpeed", 0.3f, "Haste: attack animation speed bonus.", new AcceptableValueRange<float>(0f, 2f));
        HasteStaminaRegen = TWConfig.Bind(S, "HasteStaminaRegen", 0.5f, "Haste: stamina regeneration bonus.", new AcceptableValueRange<float>(0f, 5f));
        LethargySeconds = TWConfig.Bind(S, "LethargySeconds", 3f, "Seconds of lethargy after Haste ends.", new AcceptableValueRange<float>(0f, 60f));
        LethargySlow = TWConfig.Bind(S, "LethargySlow", 0.5f, "Movement speed lost during lethargy.", pct);
        RayOfFrostSlow = TWConfig.Bind(S, "RayOfFrostSlow", 0.3f, "Movement speed lost after a Ray of Frost hit.", pct);
        SpikeGrowthSlow = TWConfig.Bind(S, "SpikeGrowthSlow", 0.4f, "Movement speed lost inside Spike Growth.", pct);
        SpiritGuardiansSlow = TWConfig.Bind(S, "SpiritGuardiansSlow", 0.5f, "Movement speed lost inside Spirit Guardians.", pct);
        WebSlow = TWConfig.Bind(S, "WebSlow", 0.5f, "Movement speed lost (after a successful save) inside Web.", pct);
        RootSeconds = TWConfig.Bind(S, "RootSeconds", 12f, "Seconds Entangle / Web roots a creature that fails its save.", new AcceptableValueRange<float>(1f, 120f));
        // A first-level pool of 40 points at the default 3 HP per point covers 120 HP of
        // creatures, before tier and Blood Magic scaling.
        SleepHpPerPoolPoint = TWConfig.Bind(S, "SleepHpPerPoolPoint", 3f, "Sleep: creature HP that one point of the spell's sleep pool puts to sleep (a first-level cast has a pool of 40 points); the pool is also scaled by the caster tier and Blood Magic skill.", new AcceptableValueRange<float>(0.1f, 50f));
        WetLightningBonus = TWConfig.Bind(S, "CallLightningWetBonus", 0.33f, "Call Lightning damage bonus while it rains.", new AcceptableValueRange<float>(0f, 2f));
        LightRange = TWConfig.Bind(S, "LightRange", 14f, "Range (m) of the Light spell's orb.", new AcceptableValueRange<float>(2f, 50f));
        // Range 0.5–10 s, so zones never tick more often than twice a second.
        ZoneTick = TWConfig.Bind(S, "ZoneTickSeconds", 2f, "Seconds between zone damage ticks (Moonbeam, Flaming Sphere, Spirit Guardians, Spike Growth).", new AcceptableValueRange<float>(0.5f, 10f));
        FlamingSphereSpeed = TWConfig.Bind(S, "FlamingSphereSpeed", 6f, "Metres per second the Flaming Sphere drifts toward the nearest enemy.", new AcceptableValueRange<float>(0f, 30f));
        SpiritualWeaponInterval = TWConfig.Bind(S, "SpiritualWeaponInterval", 2f, "Seconds between strikes of the Spiritual Weapon.", new AcceptableValueRange<float>(0.5f, 10f));
        // Integer range 1–10, so at least one skeleton can always exist.
        SkeletonMax = TWConfig.Bind(S, "AnimateDeadMax", 2, "Skeletons Animate Dead keeps alive at once (the oldest crumbles).", new AcceptableValueRange<int>(1, 10));
        // At Blood Magic skill 50 with the default 0.01, summons deal 1 + 50 × 0.01 = 1.5 times
        // damage.
        SummonSkillFactor = TWConfig.Bind(S, "SummonSkillFactor", 0.01f, "Summoned creatures deal x (1 + Blood Magic skill x this) damage.", new AcceptableValueRange<float>(0f, 0.1f));
        TeleportWallMargin = TWConfig.Bind(S, "TeleportWallMargin", 0.6f, "Misty Step keeps this many metres away from walls and terrain.", new AcceptableValueRange<float>(0.2f, 3f));
        ShieldBubble = TWConfig.Bind(S, "ShieldBubble", true, "Show the translucent bubble (the Staff of Protection's) around a caster while the Shield spell's ward is up, with a flash when it blocks a hit and a pop when it ends. Off hides the bubble, flash and pop for you; the ward itself is unchanged.", false);
        ShieldBubbleRadius = TWConfig.Bind(S, "ShieldBubbleRadius", 1.1f, "Radius (m) of the Shield bubble, centred on the caster's chest.", new AcceptableValueRange<float>(0.5f, 3f), false);
        // Multiplies the colour's alpha. The default colour has alpha 1, so the bubble ends up
        // 0.35 opaque.
        ShieldBubbleOpacity = TWConfig.Bind(S, "ShieldBubbleOpacity", 0.35f, "How opaque the Shield bubble is (0 = invisible, 1 = solid); multiplies the colour's own alpha.", pct, false);
        ShieldBubbleColor = TWConfig.Bind(S, "ShieldBubbleColor", new UnityEngine.Color(0.3f, 0.55f, 1f, 1f), "Tint of the Shield bubble (a translucent blue by default).", false);
        // Called inside the guarded block, so this path runs it at most once.
        EntangleAura.BindConfig();
        MageArmorShell = TWConfig.Bind(S, "MageArmorShell", true, "Show the translucent, faintly glowing magical shell over a caster's body and gear while Mage Armor is active (a bright sweep when cast, a subtle shimmer after, a fade at the end). Off hides every shell for you; the armor itself is unchanged.", false);
        MageArmorShellOpacity = TWConfig.Bind(S, "MageArmorShellOpacity", 0.25f, "How opaque the Mage Armor shell is once it has settled (0 = invisible, 1 = solid).", pct, false);
        MageArmorShellLocalOnly = TWConfig.Bind(S, "MageArmorShellLocalOnly", false, "On: you do not see your OWN Mage Armor shell (other players still see it, and you still see theirs).", false);
        // AcceptableValueList limits the value to the strings in MageArmorHelmRules.Modes, and
        // "Replace" is the default.
        MageArmorHelm = TWConfig.Bind(S, "MageArmorHelm", "Replace", "The translucent conjured helm of Mage Armor. Replace = shown always, and the helmet you wear is hidden (its armor still counts) while the conjured armor shows; BareHeadOnly = shown only without a worn helmet, which stays visible; Off = no conjured helm. Never on a Dragonborn.", new AcceptableValueList<string>(MageArmorHelmRules.Modes), false);
        MageArmorHelmPrefab = TWConfig.Bind(S, "MageArmorHelmPrefab", "HelmetDrake", "Vanilla helmet prefab whose look the conjured helm borrows at runtime (nothing is copied or bundled). Missing = logged once, no helm; chest and legs still show.", false);
        GoodberryCount = TWConfig.Bind(S, "GoodberryCount", 10, "Goodberries created per cast.", new AcceptableValueRange<int>(1, 50));
        GoodberryHeal = TWConfig.Bind(S, "GoodberryHeal", 10f, "HP one Goodberry heals.", new AcceptableValueRange<float>(1f, 500f));
        GoodberrySeconds = TWConfig.Bind(S, "GoodberrySeconds", 5f, "Seconds a Goodberry heals over.", new AcceptableValueRange<float>(1f, 60f));
        // Bound under "Core" with default 0, so a config file that lacks this entry starts at
        // revision 0 and goes through the migration.
        ConfigRevision = TWConfig.Bind("Core", "ConfigRevision", 0, "One-time config migration revision.", false);
        // Runs whenever the stored revision is below 2. Whether it runs again on a later launch
        // depends on the revision Apply returns and stores.
        if (ConfigRevision.Value < 2)
        {
            // All four values and the revision are written back whether or not the migration
            // changed them.
            // A level cap of 6 from before revision 1 becomes 9, so level 7+ content can be reached.
            CoreConfig.MaxLevel.Value = FennoTia.Rules.MountainRules.MigrateCap(ConfigRevision.Value, CoreConfig.MaxLevel.Value);
            // Takes the revision as it was before migration, plus the current stamina, legacy
            // armor and the two biome lists. It returns all the values written back below.
            var m = MageArmorMigration.Apply(ConfigRevision.Value, StaminaBase.Value, MageArmorArmor.Value,
                                        MageArmorAnchors.Value, MageArmorCaps.Value);
            // Each assignment writes the migrated value back into its bound entry. Writing
            // ConfigRevision comes last, after the inputs have been read.
            StaminaBase.Value = m.Stamina;
            MageArmorArmor.Value = m.LegacyMageArmor;
            MageArmorAnchors.Value = m.Anchors;
            MageArmorCaps.Value = m.Caps;
            ConfigRevision.Value = m.Revision;
            // Writes the config file, so the migrated values and the new revision are on disk.
            TWConfig.File.Save();
        }
        // Builds the descriptions once after binding and migration, so they use the values that
        // were just migrated.
        RefreshText();
        // Fires for a change to any entry in the file, not only this section, and rebuilds all
        // descriptions each time.
        TWConfig.File.SettingChanged += (_, _) => RefreshText();
    }

    /// <summary>
    /// Passes the current Scaling values plus SleepHpPerPoolPoint and RootSeconds to
    /// SpellText.Refresh. It is called from Init and on every setting change.
    /// </summary>
    internal static void RefreshText()
    {
        // Any exception is caught and only its message is logged at debug level. A failed rebuild
        // therefore never escapes Init or the SettingChanged handler.
        try { SpellText.Refresh(Scaling.Floor, Scaling.PowerPerDicePoint, SleepHpPerPoolPoint.Value, RootSeconds.Value, Scaling.CantripPowerPerDicePoint); }
        catch (System.Exception e) { TWLog.Debug("[Spells] description refresh failed: " + e.Message); }
    }
}
