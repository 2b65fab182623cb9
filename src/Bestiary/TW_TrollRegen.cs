/*
 * Heals a troll once per accumulated second of frame time while it is alive and below full health,
 * and only on the instance that owns its network object. Healing stops while it carries the
 * burning or poison status effect, and for SuppressSeconds after a hit carrying fire or poison
 * damage. That hit time is kept as a millisecond stamp in the creature's network record, so
 * whichever instance owns it later reads the same pause. Two Harmony prefixes on Character's
 * damage methods pass each hit to OnDamageEvent, which finds the component on the target and
 * writes the stamp.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Troll (Valheim Bestiary): regenerates health every second. Regeneration pauses
    /// while the troll is burning or poisoned, and for SuppressSeconds after it takes
    /// fire or poison damage.
    /// </summary>
    public class TW_TrollRegen : MonoBehaviour
    {
        /// <summary>Fire/poison exposure suppresses regen this long.</summary>
        public const float SuppressSeconds = 6f;

        /// <summary>
        /// A rate of zero or below turns healing off at each tick.
        /// </summary>
        internal static ConfigEntry<float> RegenPerSecond;

        private static readonly int LastHitKey = "TW_lastFireOrPoisonMs".GetStableHashCode();

        private const float TickInterval = 1f;

        private Character? _character; private ZNetView? _nview; private float _timer;
        private bool _wasSuppressed; // log only transitions, never every tick

        private void Awake() { _character = GetComponent<Character>(); _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            // Non-owners return before touching the timer, so only the owner accumulates time and
            // heals.
            if (_character == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            if (_character.IsDead()) return;
            _timer += Time.deltaTime;
            if (_timer < TickInterval) return;
            // dt is the whole accumulated time, so frames summing to 1.02 s heal rate × 1.02, and
            // the timer restarts from zero.
            float dt = _timer; _timer = 0f;

            bool suppressed = IsSuppressed();
            // _wasSuppressed starts false, so the first tick logs only if the troll is already
            // suppressed.
            if (suppressed != _wasSuppressed)
            {
                _wasSuppressed = suppressed;
                TWLog.Info($"[TW_Troll] regeneration {(suppressed ? "SUPPRESSED (fire/poison)" : "RESUMED")} at {_character.GetHealth():0}/{_character.GetMaxHealth():0} HP");
            }
            if (suppressed) return;

            float rate = RegenPerSecond.Value;
            if (rate <= 0f || _character.GetHealth() >= _character.GetMaxHealth()) return;
            _character.Heal(rate * dt, false);
        }

        private bool IsSuppressed()
        {
            SEMan se = _character!.GetSEMan();
            if (se != null && (se.HaveStatusEffect(SEMan.s_statusEffectBurning)
                            || se.HaveStatusEffect(SEMan.s_statusEffectPoison)))
                return true;
            // A stamp of 0 means no fire or poison hit has been recorded.
            long stamp = _nview!.GetZDO().GetLong(LastHitKey, 0L);
            if (stamp == 0L) return false;
            var net = ZNet.instance;
            if (net == null) return false;
            // The stamp is in milliseconds and the clock in seconds. A stamp of 100000 is 100 s,
            // so at 104.5 s the gap of 4.5 s is under 6 and regen stays paused; at 106.1 s it
            // resumes.
            return (net.GetTimeSeconds() - stamp / 1000.0) < SuppressSeconds;
        }

        private void RecordFireOrPoison(HitData hit, string via)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;   // owner-only ZDO write
            var net = ZNet.instance;
            if (net == null) return;
            // Seconds are scaled to milliseconds before the cast, so the long stamp keeps
            // sub-second precision.
            _nview.GetZDO().Set(LastHitKey, (long)(net.GetTimeSeconds() * 1000.0));
            TWLog.Debug($"[TW_Troll] fire={hit.m_damage.m_fire:0.#} poison={hit.m_damage.m_poison:0.#} via {via} -> regen paused {SuppressSeconds}s");
        }

        internal static void OnDamageEvent(Character? target, HitData? hit, string via)
        {
            if (hit == null || target == null) return;
            if (hit.m_damage.m_fire <= 0f && hit.m_damage.m_poison <= 0f) return;   // cheap common-case exit
            // Only characters carrying this component are stamped; any other target passes through
            // with no effect.
            if (target.TryGetComponent(out TW_TrollRegen tr)) tr.RecordFireOrPoison(hit, via);
        }
    }

    /// <summary>Detects fire/poison hits on both the server RPC_Damage path and the
    /// local ApplyDamage path.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_Character_RPC_Damage
    {
        /// <summary>
        /// Each prefix catches its own exceptions and returns nothing, so a failure here is logged
        /// and the damage method still runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            try { TW_TrollRegen.OnDamageEvent(__instance, hit, "RPC_Damage"); }
            catch (Exception e) { TWLog.Error($"RPC_Damage prefix: {e}"); }
        }
    }

    /// <summary>
    /// If the same hit reaches both patched methods, the second write only replaces the stamp with
    /// the current time.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Patch_Character_ApplyDamage
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            try { TW_TrollRegen.OnDamageEvent(__instance, hit, "ApplyDamage"); }
            catch (Exception e) { TWLog.Error($"ApplyDamage prefix: {e}"); }
        }
    }
}
