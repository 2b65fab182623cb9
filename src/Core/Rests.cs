using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace FennoTia.Core
{
    /// <summary>Short and long rests of the local character.
    /// A short rest is ShortRestSeconds of unbroken resting (sitting, or the game's resting state
    /// by a fire under a roof): the short-rest features come back, a pact caster's spell points
    /// refill, and a Wizard's Arcane Recovery runs (once a day).
    /// A long rest is a night's sleep: spell points refilled, the once-per-rest spell levels and
    /// every feature use restored, and CharacterApi.OnLongRest raised.
    /// Tick and DoLongRest are Harmony targets (Downed, the Elf's trance), so they stay un-inlined.</summary>
    public static class Rests
    {
        public static readonly int RestingHash = "Resting".GetStableHashCode();

        private static float _rested;

        /// <summary>Seconds rested toward the next short rest.</summary>
        public static float Rested => _rested;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            CharacterRecord r = CharacterStore.Local;
            if (p == null || r == null || !r.Confirmed || p.IsDead() || !IsResting(p))
            {
                Reset();
                return;
            }
            _rested += Math.Max(0f, dt);
            float needed = CoreConfig.ShortRestSeconds != null ? CoreConfig.ShortRestSeconds.Value : 60f;
            if (_rested < needed) return;
            _rested = 0f;
            DoShortRest(p, r);
        }

        /// <summary>Forget the rest in progress.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Reset()
        {
            _rested = 0f;
        }

        /// <summary>Resting as the game shows it: seated, or in the resting state.</summary>
        public static bool IsResting(Player p)
        {
            if (p.IsSitting()) return true;
            SEMan se = p.GetSEMan();
            return se != null && se.HaveStatusEffect(RestingHash);
        }

        internal static void DoShortRest(Player p, CharacterRecord r)
        {
            var restored = new System.Collections.Generic.List<string>();
            if (r.FeatureUses != null && CoreConfig.ShortRestFeatures != null)
            {
                foreach (string id in CoreConfig.ParseStringList(CoreConfig.ShortRestFeatures.Value))
                    if (r.FeatureUses.Remove(id)) restored.Add(id);
            }
            ClassDef def = ClassData.Get(r.Class);
            if (def != null && def.Caster == CasterType.Pact && r.SpellPointsUsed > 0)
            {
                SpellPoints.Refill(r);
                restored.Add("spell points");
            }
            int day = EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0;
            int recovered = SpellPoints.ArcaneRecovery(r, day);
            if (recovered > 0) restored.Add("Arcane Recovery +" + recovered + " spell points");
            CharacterApi.MarkDirty();
            string text = restored.Count > 0 ? "Short rest: " + string.Join(", ", restored) + " restored." : "Short rest complete.";
            TWLog.Info("[Core] " + text);
            p.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>A long rest for the local character.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoLongRest()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Reset();
            CharacterRecord r = CharacterStore.Local;
            if (r != null && r.Confirmed)
            {
                SpellPoints.Refill(r);
                if (r.SlotsUsed != null) Array.Clear(r.SlotsUsed, 0, r.SlotsUsed.Length);
                r.FeatureUses?.Clear();
                r.Counters?.Remove("sorcery_spent");
                CharacterApi.MarkDirty();
                p.Message(MessageHud.MessageType.TopLeft, "Long rest: spell points and features restored.");
                TWLog.Info("[Core] long rest: spell points and feature uses restored");
            }
            CharacterApi.RaiseLongRest();
        }
    }

    /// <summary>Waking from sleep ends a long rest.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal static class Patch_Player_SetSleeping_Rest
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance.IsSleeping();
        }

        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || __instance.IsSleeping() || __instance != Player.m_localPlayer) return;
            try { Rests.DoLongRest(); }
            catch (Exception e) { TWLog.Error("[Core] long rest failed: " + e); }
        }
    }
}
