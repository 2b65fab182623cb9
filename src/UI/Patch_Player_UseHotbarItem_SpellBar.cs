using System;
using FennoTia.Core;
using FennoTia.Spells;
using HarmonyLib;

namespace FennoTia.UI
{
    /// <summary>The spell bar rides on the hotbar keys: hotbar key N (with the spell bar modifier
    /// when one is set) casts the spell in bar slot N through SpellEngine.TryCast and shows the
    /// refusal. An empty slot, an unconfirmed character or another player leaves the key to the
    /// item hotbar.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    internal static class Patch_Player_UseHotbarItem_SpellBar
    {
        private static bool Prefix(Player __instance, int index)
        {
            try
            {
                if (__instance != Player.m_localPlayer)
                    return true;
                CharacterRecord r = CharacterApi.Local;
                int slot = index - 1;
                if (r == null || !r.Confirmed || r.SpellBar == null || slot < 0 || slot >= r.SpellBar.Length)
                    return true;
                string spellId = r.SpellBar[slot];
                if (string.IsNullOrEmpty(spellId) || !UiInput.SpellBarHeld())
                    return true;
                if (!SpellEngine.TryCast(spellId, out string fail) && !string.IsNullOrEmpty(fail))
                    UiApi.Toast(fail);
                return false;
            }
            catch (Exception e)
            {
                TWLog.Error("[UI] spell bar cast failed: " + e.Message);
                return true;
            }
        }
    }
}
