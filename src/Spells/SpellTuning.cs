/*
 * Holds float tuning values for spells. Init binds each built-in default as a synced config entry
 * in the Spells section, and Get reads the bound entry, or the default when Init has not bound
 * that key.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FennoTia.Core;

namespace FennoTia.Spells
{
    internal static class SpellTuning
    {
        internal static void Init()
        {
            foreach (var pair in Defaults)
            {
                // Every entry shares the 0 to 10000 range; only SpiritualWeaponStagger gets its
                // own description.
                Entries[pair.Key] = TWConfig.Bind("Spells", pair.Key, pair.Value,
                    pair.Key == "SpiritualWeaponStagger"
                        ? "Positive values enable an explicit stagger on unlocked Spiritual Weapon hits; zero disables it."
                        : "Spell tuning: " + pair.Key + ".", new AcceptableValueRange<float>(0f, 10000f), synced: true);
            }
        }

        internal static float Get(string key)
        {
            if (Entries.TryGetValue(key, out var entry)) return entry.Value;
            // An unknown key has no default either, so the dictionary indexer throws
            // KeyNotFoundException.
            return Defaults[key];
        }

        /// <summary>
        /// Truncates toward zero and never returns less than 1. Example: 2.9 gives 2, and 0 gives
        /// 1.
        /// </summary>
        internal static int Count(string key) => Math.Max(1, (int)Get(key));

        /// <summary>
        /// Filled only by Init and empty until it runs.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Entries = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// The keys here define which settings exist; a key added here is bound by Init without
        /// further changes.
        /// </summary>
        private static readonly Dictionary<string, float> Defaults = new Dictionary<string, float>
        {
            {"IgniteFraction",0.20f},{"IgniteSeconds",3f},{"FreezeHitCount",3f},{"FreezeWindow",6f},
            {"FreezeSeconds",1.5f},{"GraspWetBonus",0.30f},{"AcidUnlockRadius",2.5f},{"SacredUndeadMultiplier",1.5f},
            {"SplitRadius",5f},{"SplitTargets",3f},{"MockeryDurationMultiplier",2f},
            {"ShillelaghStaggerMultiplier",1.5f},{"PlacedLightMaximum",3f},{"ShieldBlockPower",80f},
            {"ThunderwaveRadiusBonus",1.5f},{"SleepRadiusBonus",2f},{"SleepAmbushMultiplier",1.5f},
            {"MageArmorDodgeReduction",.20f},{"CureRegenerationFraction",.25f},{"CureRegenerationSeconds",5f},{"BlessUnlockRadius",15f},
            {"BlessControlDurationMultiplier",.5f},{"GuidingBoltUnlockHits",2f},{"ThornPower",32f},
            {"EntangleDamageMultiplier",.5f},{"EntangleRadiusMultiplier",1.5f},{"GoodberryStamina",20f},
            {"MarkJumpRadius",15f},{"RebukeBaseSeconds",6f},{"RebukeUnlockSeconds",8f},{"MistyStepUnlockRange",15f},
            {"HoldUnlockTargets",2f},{"SpiritualWeaponStagger",2f},{"MoonbeamRadiusBonus",1f},{"InvisibilityAllyRadius",3f},
            {"AidMaximumHealth",20f},{"AidTargets",3f},{"AidStaminaBonus",.1f},{"RestorationWardSeconds",10f},
            {"RevivifyWindowSeconds",300f},{"GuardianLeash",10f},{"GuardianHealth",100f},{"GuardianPower",48f},
            {"GuardianFireShare",.5f},{"GuardianCount",2f}
        };
    }
}
