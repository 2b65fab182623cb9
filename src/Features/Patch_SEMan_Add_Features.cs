/*
 * Blocks certain status effects from being added to the local player. With Fey it blocks asleep,
 * incapacitated and charmed, and with Brave it blocks frightened. The prefix sets the result to
 * null and returns false, which skips the original add. Any exception lets the add go ahead.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using FennoTia.Bestiary;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features {
[HarmonyPatch(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
internal static class Patch_SEMan_Add_Features {
    /// <summary>
    /// Holds the next allowed popup time per effect hash, so repeated blocks show at most one popup
    /// per effect every 10 seconds.
    /// </summary>
    static readonly Dictionary<int, float> PopupAt = new Dictionary<int, float>();
    static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result) {
        try {
            var player = Player.m_localPlayer; if(statusEffect == null || player == null || __instance.m_character != player) return true;
            if(FeatureState.R == null || (!FeatureState.Fey && !FeatureState.Brave)) return true;
            int hash = statusEffect.NameHash(); bool immune = (FeatureState.Fey && (hash == SpellBridge.HAsleep || hash == SpellBridge.HIncapacitated || hash == TWStatus.CharmedHash))
                || (FeatureState.Brave && hash == SpellBridge.HFrightened);
            if(!immune) return true; __result = null; float now = Time.time;
            // Frightened always shows Brave, and the other blocked effects show Fey Ancestry.
            if(!PopupAt.TryGetValue(hash, out float at) || now >= at) { PopupAt[hash] = now + 10f; FeatureUi.Popup(player.GetTopPoint(), FeatureState.Fey && hash != SpellBridge.HFrightened ? "Fey Ancestry!" : "Brave!", true); }
            return false;
        } catch(Exception e) { TWLog.Debug("[Features] status immunity failed: " + e.Message); return true; }
    }
}
}
