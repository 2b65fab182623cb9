/*
 * Adds a radiant damage rider to the local player's melee hits and provides saving-throw and
 * area-damage helpers for other code. Init binds the config values and registers Strike as an
 * outgoing damage hook at 140, so it must run before any hit reaches Strike. Strike keeps its
 * six-second cooldown in two static fields tied to the current character record, so switching
 * records restarts the cooldown. PlayerSave rolls one save with at most one Indomitable reroll.
 * AreaFraction turns a save result into the share of area damage taken.
 */
using BepInEx.Configuration;
using HarmonyLib;
using FennoTia.Core;
using FennoTia.Rules;
using System;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace FennoTia.Features {
internal static class MountainFeatures {
    /// <summary>
    /// Cooldown end time for Strike and the record it belongs to. When CharacterApi.Local returns a
    /// different object, the time resets to 0 so the new character can strike at once.
    /// </summary>
    static float _strikeAt; static CharacterRecord _strikeRecord;
    internal static ConfigEntry<float> InstinctSpeed; internal static ConfigEntry<float> BrutalChance; internal static ConfigEntry<float> BrutalBonus; internal static ConfigEntry<float> DivinePower;
    internal static void Init() {
        InstinctSpeed = TWConfig.Bind("Features", "FeralInstinctSpeed", .1f, "Level 7 Barbarian movement bonus during Rage.", new AcceptableValueRange<float>(0f, 1f));
        BrutalChance = TWConfig.Bind("Features", "BrutalCriticalChance", .1f, "Level 9 Barbarian chance for a brutal melee strike.", new AcceptableValueRange<float>(0f, 1f));
        BrutalBonus = TWConfig.Bind("Features", "BrutalCriticalBonus", .5f, "Extra weapon damage on a brutal strike.", new AcceptableValueRange<float>(0f, 3f));
        DivinePower = TWConfig.Bind("Features", "DivineStrikePower", 32f, "Level 8 Cleric radiant melee rider, once every 6 seconds; scales with Faith and MAG.", new AcceptableValueRange<float>(0f, 500f));
        DamagePipeline.AddOutgoing(140, "tw.mountain.divine_strike", Strike);
    }
    static void Strike(Player attacker, Character target, HitData hit) {
        var record = CharacterApi.Local; if(!ReferenceEquals(record, _strikeRecord)) { _strikeRecord = record; _strikeAt = 0f; }
        if(attacker != Player.m_localPlayer || target == null || !CharacterApi.HasFeature(record, "divine_strike") || !FeatureState.IsMeleeSkill(hit.m_skill) || Time.time < _strikeAt) return;
        // The cooldown is set before the amount is worked out, so every qualifying hit starts a
        // fresh six-second wait. The base power is scaled by the tier for the record's level
        // against 8, passed through Scaling.Value with the Faith skill, then multiplied by the MAG
        // factor.
        _strikeAt = Time.time + 6f; float amount = Scaling.Value(DivinePower.Value * Scaling.TierScale(record.Level, 8), attacker, Faith.Skill) * Spells.SpellMath.MagFactor(CharacterApi.Mod(record, Stat.MAG));
        // The amount is written into an empty DamageTypes through SpellBridge, and only its
        // m_damage and m_spirit parts are added to the hit.
        var typed = new HitData.DamageTypes(); SpellBridge.SetRadiant(ref typed, amount); hit.m_damage.m_damage += typed.m_damage; hit.m_damage.m_spirit += typed.m_spirit; Scaling.Train(attacker, Faith.Skill, 1f);
    }
    internal static bool PlayerSave(Player p, int dc, Stat stat) {
        if(p != Player.m_localPlayer) return false; var record = CharacterApi.Local; int mod = CharacterApi.Mod(record, stat) + DndMath.ProficiencyBonus(record != null ? record.Level : 1);
        // A failed save spends one Indomitable use and rolls once more with the same modifier and
        // DC. The second roll decides the result, whatever it is.
        bool saved = DndMath.Saves(dc, mod, Random.value); if(!saved && CharacterApi.HasFeature(record, "indomitable") && CharacterApi.TrySpendFeature("indomitable", 1)) { saved = DndMath.Saves(dc, mod, Random.value); FeatureUi.Popup(p.GetTopPoint(), "Indomitable", true); }
        return saved;
    }
    /// <summary>
    /// Evasion moves each outcome down one step. A save takes 0 instead of half, and a failure
    /// takes half instead of full.
    /// </summary>
    internal static float AreaFraction(CharacterRecord r, bool saved) => CharacterApi.HasFeature(r, "evasion") ? (saved ? 0f : .5f) : (saved ? .5f : 1f);
}
}
