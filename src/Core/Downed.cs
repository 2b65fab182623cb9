/*
 * Replaces a player's death at zero health with a downed state that lasts for a configurable
 * bleed-out. During it, allies revive by holding interact, or the downed player holds interact to
 * give up. The death-check patch hands the local owner to InterceptDeath, which starts a
 * DownedClock and sets a flag on the player's ZDO. DownedRunner calls Tick every frame to count
 * down, read give-up input, sync the remaining time and show the message. Helpers' clients send
 * throttled hold RPCs from the Interact patch; the downed player's owner validates each one and
 * feeds ReviveHold, while the other patches read the ZDO flag to block damage, input, items,
 * powers and resting.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// Icewindheim: players go down at zero health, with up to five minutes to be
// revived before the ordinary death and its penalty.
namespace FennoTia.Core
{
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Patch_Character_OnDeath
    {
        /// <summary>
        /// Acts only on the client that owns a non-player character's view, so only that client
        /// raises the died event, passing the character's last hit along. Any exception is logged
        /// and swallowed, so vanilla death still runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                var view = __instance.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                DamagePipeline.RaiseDied(__instance, __instance.m_lastHit);
            }
            catch (Exception e) { TWLog.Error("[Damage] death prefix failed: " + e); }
        }
    }

    /// <summary>Pure countdown; Begin refuses a second start and Revive clears it.</summary>
    internal sealed class DownedClock
    {
        internal bool Active { get; private set; }
        internal float Remaining { get; private set; }
        /// <summary>
        /// Starts only from idle, returning false if already counting. Seconds are floored at 0.01
        /// so Remaining always starts positive.
        /// </summary>
        internal bool Begin(float seconds)
        {
            if (Active) return false;
            Active = true;
            Remaining = Math.Max(0.01f, seconds);
            return true;
        }
        /// <summary>
        /// Returns true only on the call that brings Remaining to zero, which also deactivates the
        /// clock; later calls return false. A negative dt counts as zero. Example: Remaining 0.3
        /// with dt 0.5 clamps to 0 and returns true.
        /// </summary>
        internal bool Advance(float dt)
        {
            if (!Active) return false;
            Remaining = Math.Max(0f, Remaining - Math.Max(0f, dt));
            if (Remaining > 0f) return false;
            Active = false;
            return true;
        }
        /// <summary>
        /// Stops an active countdown and reports whether there was one. Downed uses it both for a
        /// real revive and to halt the clock before giving up.
        /// </summary>
        internal bool Revive()
        {
            if (!Active) return false;
            Active = false;
            Remaining = 0f;
            return true;
        }
    }

    /// <summary>
    /// Turns a stream of hold pulses into continuous-hold progress. Each pulse adds the time since
    /// the previous one, capped at 0.25 s. A gap over 0.4 s or a backwards clock restarts progress
    /// at zero, and the very first pulse scores zero because _last starts far in the past. Example:
    /// pulses every 0.1 s add 0.1 each, so a 3 s requirement is met roughly 3 s after the first
    /// pulse.
    /// </summary>
    internal sealed class ReviveHold
    {
        private double _last = -100;
        internal float Progress { get; private set; }
        internal bool Pulse(double now, float seconds)
        {
            var gap = now - _last;
            Progress = gap < 0 || gap > 0.4 ? 0f : Progress + (float)Math.Min(gap, 0.25);
            _last = now;
            // Progress is not reset on success; the revive that follows goes through Clear, which
            // resets it.
            return Progress >= seconds;
        }
        internal void Reset() { Progress = 0f; _last = -100; }
    }

    /// <summary>
    /// Hold-to-give-up progress. Releasing the key resets to zero; once the hold has
    /// completed it stays done until the key is released.
    /// </summary>
    internal sealed class GiveUpHold
    {
        private bool _done;
        internal float Progress { get; private set; }
        /// <summary>
        /// Disabling give-up or releasing the key wipes both progress and the done latch. While
        /// done, further held frames return false, so one continuous hold gives up at most once.
        /// Negative dt adds nothing, and seconds is floored at 0.01 s.
        /// </summary>
        internal bool Advance(bool held, float dt, float seconds, bool enabled)
        {
            if (!enabled || !held) { Reset(); return false; }
            if (_done) return false;
            Progress += Math.Max(0f, dt);
            if (Progress < Math.Max(0.01f, seconds)) return false;
            _done = true;
            return true;
        }
        /// <summary>
        /// Fill fraction for the message, clamped to 1; the same 0.01 s floor avoids dividing by
        /// zero. Example: 0.75 s held of 1.5 s gives 0.5, shown as 50%.
        /// </summary>
        internal float Fraction(float seconds) => Math.Min(1f, Progress / Math.Max(0.01f, seconds));
        internal bool Holding => Progress > 0f;
        internal void Reset() { Progress = 0f; _done = false; }
    }

    internal static class DownedText
    {
        internal static string Message(float remaining, bool allowGiveUp, float giveUpFraction)
        {
            // Rounds the remaining time up, so 0.2 s left shows as 1 s until the clock actually
            // expires.
            var text = "Downed: " + Mathf.CeilToInt(remaining) + " s. An ally can hold [$KEY_Use] to revive you.";
            if (!allowGiveUp) return text;
            // The hint is always shown. The percentage appears only once a hold is in
            // progress, so a static number is never displayed.
            return giveUpFraction > 0f
                ? text + " Giving up: " + Mathf.RoundToInt(giveUpFraction * 100f) + "% (release to keep waiting)."
                : text + " Hold [$KEY_Use] to give up.";
        }
    }

    public static class Downed
    {
        /// <summary>
        /// ZDO flag every client reads to tell whether a player is downed; every patch in this file
        /// keys off it through IsDowned.
        /// </summary>
        internal const string DownKey = "TWF_downed";
        /// <summary>
        /// Remaining seconds written to the ZDO for other clients' hover text, refreshed at most
        /// every 0.25 s by Tick.
        /// </summary>
        internal const string LeftKey = "TWF_downed_left";
        /// <summary>
        /// TryRevive sends this instant-revive RPC, and the Interact patch sends HoldRpc carrying
        /// one hold pulse. Both act only on the downed player's own client.
        /// </summary>
        internal const string ReviveRpc = "TWF_Revive";
        internal const string HoldRpc = "TWF_ReviveHold";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllowGiveUp;
        internal static ConfigEntry<float> Seconds, GiveUpHoldSeconds, HoldSeconds, InteractRange, ReviveHealth;

        /// <summary>
        /// Local player this client put down, paired with its clock; Tick drops both if the local
        /// player changes.
        /// </summary>
        private static Player _player;
        private static DownedClock _clock = new DownedClock();
        /// <summary>
        /// ZDOID of the helper whose pulses currently fill Hold; a pulse from a different helper
        /// restarts progress.
        /// </summary>
        private static ZDOID _helper;
        /// <summary>
        /// Time.time deadlines that throttle ZDO sync, the centre message and outgoing hold RPCs.
        /// </summary>
        private static float _syncAt, _messageAt, _holdSendAt;
        /// <summary>
        /// Target of the last hold RPC, so switching to another downed player is not throttled.
        /// </summary>
        private static Player _holdTarget;
        private static readonly ReviveHold Hold = new ReviveHold();
        private static readonly GiveUpHold GiveUp = new GiveUpHold();

        /// <summary>
        /// Binds the Downed settings, then creates a runner object. The runner persists across
        /// scene loads, so Tick keeps receiving Update calls.
        /// </summary>
        internal static void Init()
        {
            Enabled = TWConfig.Bind("Downed", "Enabled", true, "Go down at zero health before vanilla death.", true);
            Seconds = TWConfig.Bind("Downed", "BleedoutSeconds", 30f, "Seconds allies have to revive you.",
                new AcceptableValueRange<float>(1f, 300f), true);
            HoldSeconds = TWConfig.Bind("Downed", "ReviveHoldSeconds", 3f, "Continuous interact hold needed to revive an ally.",
                new AcceptableValueRange<float>(0.5f, 30f), true);
            InteractRange = TWConfig.Bind("Downed", "InteractRange", 3f, "Maximum interact revive distance.",
                new AcceptableValueRange<float>(1f, 10f), true);
            ReviveHealth = TWConfig.Bind("Downed", "ReviveHealthFraction", 0.25f, "Maximum-health fraction restored by a revive.",
                new AcceptableValueRange<float>(0.01f, 1f), true);
            AllowGiveUp = TWConfig.Bind("Downed", "AllowGiveUp", true,
                "While downed, holding the interact key gives up at once instead of waiting out the bleed-out.", true);
            GiveUpHoldSeconds = TWConfig.Bind("Downed", "GiveUpHoldSeconds", 1.5f, "Seconds the interact key must be held to give up while downed.",
                new AcceptableValueRange<float>(0.3f, 10f), true);

            var runner = new GameObject("TWF_DownedRunner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<DownedRunner>();
        }

        /// <summary>
        /// Reads the synced ZDO flag, so it answers for remote players as well as the local one.
        /// Null targets, non-players and invalid views give false.
        /// </summary>
        public static bool IsDowned(Character target)
        {
            var view = target?.m_nview;
            return target is Player && view != null && view.IsValid() && view.GetZDO().GetBool(DownKey);
        }

        /// <summary>
        /// Called from Player.Awake for every player instance. Handlers act only where ValidHelper
        /// passes, which requires the instance to be the local player owning its view, so only the
        /// downed player's own client revives. The instant RPC allows 50 m; hold pulses use
        /// InteractRange, and any rejected pulse resets progress.
        /// </summary>
        internal static void Register(Player player)
        {
            var view = player.m_nview;
            if (view == null || !view.IsValid()) return;
            view.Register<ZDOID>(ReviveRpc, (sender, id) =>
            {
                if (ValidHelper(player, sender, id, 50f, out _)) ReviveOwned(player);
            });
            view.Register<ZDOID>(HoldRpc, (sender, id) =>
            {
                if (!ValidHelper(player, sender, id, InteractRange.Value, out _)) { Hold.Reset(); return; }
                // A different helper has taken over, so progress built by someone else is
                // discarded.
                if (_helper != id) { _helper = id; Hold.Reset(); }
                // Time.timeAsDouble is this receiver's clock, so the gaps ReviveHold measures are
                // pulse arrival times, not the sender's timing.
                if (Hold.Pulse(Time.timeAsDouble, HoldSeconds.Value)) ReviveOwned(player);
            });
        }

        /// <summary>
        /// Resolves the helper from the ZDOID and requires the RPC's sender to own the helper's
        /// ZDO, so a client cannot act in another player's name. The helper must also be alive, not
        /// downed, not hostile and within range; helper stays null when the instance cannot be
        /// found.
        /// </summary>
        private static bool ValidHelper(Player target, long sender, ZDOID id, float range, out Player helper)
        {
            helper = ZNetScene.instance?.FindInstance(id)?.GetComponent<Player>();
            return target == Player.m_localPlayer && target.m_nview.IsOwner() && IsDowned(target) &&
                helper != null && helper != target && !helper.IsDead() && !IsDowned(helper) &&
                helper.m_nview != null && helper.m_nview.IsValid() &&
                helper.m_nview.GetZDO().GetOwner() == sender &&
                !BaseAI.IsEnemy(helper, target) &&
                Vector3.Distance(helper.transform.position, target.transform.position) <= range;
        }

        /// <summary>
        /// Local precheck before asking the target's owner to revive. True means only that the RPC
        /// was sent, since the owner repeats every check in ValidHelper.
        /// </summary>
        public static bool TryRevive(Character target)
        {
            if (!IsDowned(target)) return false;
            var helper = Player.m_localPlayer;
            if (helper == null || helper == target || helper.IsDead() || IsDowned(helper)) return false;
            if (BaseAI.IsEnemy(helper, target)) return false;
            if (Vector3.Distance(helper.transform.position, target.transform.position) > 50f) return false;
            target.m_nview.InvokeRPC(ReviveRpc, helper.GetZDOID());
            return true;
        }

        /// <summary>
        /// Called from the CheckDeath prefix once health is at or below zero; true suppresses
        /// vanilla death. Only the owning local client decides. A player already downed keeps
        /// returning true, so repeated checks during bleed-out do nothing. With the feature
        /// disabled or CharacterApi.Local unconfirmed, vanilla death goes ahead.
        /// </summary>
        internal static bool InterceptDeath(Player player)
        {
            if (player != Player.m_localPlayer || player.m_nview == null || !player.m_nview.IsOwner())
                return false;
            if (IsDowned(player)) return true;
            var dependencies = Enabled?.Value == true && CharacterApi.Local != null && CharacterApi.Local.Confirmed;
            if (!dependencies) return false;
            _player = player;
            // A new, inactive clock replaces any earlier one, so Begin always succeeds here.
            _clock = new DownedClock();
            _clock.Begin(Seconds.Value);
            player.SetHealth(0f);
            // From here the patches below block damage, input, items and interaction for this
            // player.
            player.m_nview.GetZDO().Set(DownKey, true);
            player.m_nview.GetZDO().Set(LeftKey, Seconds.Value);
            player.m_zanim?.SetBool("attach_bed", true);
            Hold.Reset();
            GiveUp.Reset();
            // Zeroed deadlines make the first Tick sync LeftKey and show the message at once.
            _syncAt = _messageAt = 0f;
            return true;
        }

        /// <summary>
        /// Succeeds only for the player this client put down and only while its clock is active, so
        /// a duplicate revive RPC after the first returns false. Health becomes the configured
        /// fraction of maximum with a floor of 1: a maximum of 100 at 0.25 gives 25, and a maximum
        /// of 3 gives 1.
        /// </summary>
        private static bool ReviveOwned(Player player)
        {
            if (player != _player || !IsDowned(player) || !_clock.Revive()) return false;
            Clear(player);
            player.m_isDead = false;
            player.SetHealth(Mathf.Max(1f, player.GetMaxHealth() * ReviveHealth.Value));
            player.Message(MessageHud.MessageType.Center, "Revived!");
            return true;
        }

        /// <summary>
        /// Shared by revive and death. It clears both ZDO keys, lifts the lying animation flag and
        /// resets both hold trackers, but leaves the clock alone.
        /// </summary>
        private static void Clear(Player player)
        {
            player.m_nview.GetZDO().Set(DownKey, false);
            player.m_nview.GetZDO().Set(LeftKey, 0f);
            player.m_zanim?.SetBool("attach_bed", false);
            Hold.Reset();
            GiveUp.Reset();
        }

        /// <summary>
        /// Driven every frame by DownedRunner, and does work only while the local player is the one
        /// put down by InterceptDeath and its clock is active. Disabling the feature mid-bleed-out
        /// or the clock expiring both lead to vanilla death through Die.
        /// </summary>
        internal static void Tick(float dt)
        {
            var local = Player.m_localPlayer;
            // The stored state belongs to a player object that is no longer the local player, so
            // it is dropped without touching that object.
            if (_player != null && _player != local) { _clock = new DownedClock(); _player = null; Hold.Reset(); }
            if (local == null || local != _player || !_clock.Active) return;
            if (!Enabled.Value || _clock.Advance(dt)) { Die(local); return; }

            // Reads the Use buttons directly because Player.TakeInput is forced false and Interact
            // is blocked while downed. Open chat, menus or inventory suppress the hold.
            var giveUpHeld = AllowGiveUp.Value && !InputBlocked() && (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"));
            // Evaluate the give-up hold every frame, before the text-throttle gate below,
            // so game time and fill progress are in step.
            if (GiveUp.Advance(giveUpHeld, dt, GiveUpHoldSeconds.Value, AllowGiveUp.Value))
            {
                GiveUpNow(local);
                return;
            }

            // LeftKey is written at most every 0.25 s, so hover text on other clients can lag by
            // that much.
            if (Time.time >= _syncAt)
            {
                _syncAt = Time.time + 0.25f;
                local.m_nview.GetZDO().Set(LeftKey, _clock.Remaining);
            }
            if (Time.time >= _messageAt)
            {
                // While a give-up hold is in progress the message refreshes every 0.15 s so the
                // percentage visibly fills; otherwise it refreshes once a second.
                _messageAt = Time.time + (GiveUp.Holding ? 0.15f : 1f);
                local.Message(MessageHud.MessageType.Center,
                    DownedText.Message(_clock.Remaining, AllowGiveUp.Value,
                        GiveUp.Fraction(GiveUpHoldSeconds.Value)));
            }
        }

        private static void GiveUpNow(Player player)
        {
            // Stop the countdown before dying.
            _clock.Revive();
            // Deactivating the clock keeps Tick's Active gate closed, and any revive RPC arriving
            // afterwards fails in ReviveOwned.
            Die(player);
        }

        /// <summary>
        /// Clears the downed flag first, so the damage and input patches stop applying. It then
        /// marks the player dead and calls OnDeath directly, bypassing the CheckDeath prefix; the
        /// non-player OnDeath prefix ignores players.
        /// </summary>
        private static void Die(Player player)
        {
            Clear(player);
            player.SetHealth(0f);
            player.m_isDead = true;
            player.OnDeath();
        }

        /// <summary>
        /// Any exception counts as blocked, so give-up input is ignored rather than failing Tick.
        /// </summary>
        private static bool InputBlocked()
        {
            try
            {
                return (Chat.instance && Chat.instance.HasFocus()) ||
                    Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() ||
                    (TextViewer.instance && TextViewer.instance.IsVisible()) || Minimap.IsOpen() ||
                    GameCamera.InFreeFly() || PlayerCustomizaton.IsBarberGuiVisible() ||
                    Hud.instance.m_buildUi.SearchFieldFocused;
            }
            catch { return true; }
        }

        /// <summary>
        /// Called on the helper's client from the Interact patch. It sends at most one pulse per
        /// 0.1 s to the same target, while a new target is sent at once. Attacking or dodging sends
        /// nothing, so a pause longer than 0.4 s restarts the target's ReviveHold.
        /// </summary>
        internal static void SendHold(Player actor, Player target)
        {
            if (actor != Player.m_localPlayer || actor.IsDead() || IsDowned(actor) ||
                actor.InAttack() || actor.InDodge()) return;
            if (Time.time < _holdSendAt && _holdTarget == target) return;
            _holdSendAt = Time.time + 0.1f;
            _holdTarget = target;
            target.m_nview.InvokeRPC(HoldRpc, actor.GetZDOID());
        }
    }

    [HarmonyPatch(typeof(Rests), nameof(Rests.Tick))]
    internal static class Patch_Downed_Rest
    {
        /// <summary>
        /// While the local player is downed, rest progress is reset on each tick and the original
        /// Tick is skipped.
        /// </summary>
        private static bool Prefix()
        {
            if (!Downed.IsDowned(Player.m_localPlayer)) return true;
            Rests.Reset(); return false;
        }
    }
    [HarmonyPatch(typeof(Rests), nameof(Rests.DoLongRest))]
    internal static class Patch_Downed_LongRest
    {
        /// <summary>
        /// Long rests cannot start while the local player is downed.
        /// </summary>
        private static bool Prefix() => !Downed.IsDowned(Player.m_localPlayer);
    }
    [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    internal static class Patch_Downed_Power
    {
        /// <summary>
        /// Reports failure to the caller and skips activating the power.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!Downed.IsDowned(__instance)) return true;
            __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class Patch_Downed_Items
    {
        /// <summary>
        /// Item use is skipped for a downed humanoid; IsDowned is false for non-players.
        /// </summary>
        private static bool Prefix(Humanoid __instance) => !Downed.IsDowned(__instance);
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
    internal static class Patch_Downed_ControllerInput
    {
        /// <summary>
        /// Only non-look input is suppressed, so a downed player can still turn the camera.
        /// </summary>
        private static void Postfix(bool look, ref bool __result)
        {
            if (!look && Downed.IsDowned(Player.m_localPlayer)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class Patch_Downed_PlayerInput
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Player input is refused while downed; Tick reads the Use buttons itself.
            if (Downed.IsDowned(__instance)) __result = false;
        }
    }

    /// <summary>
    /// Persistent runner created by Init that forwards frame time to Tick.
    /// </summary>
    internal sealed class DownedRunner : MonoBehaviour { private void Update() => Downed.Tick(Time.deltaTime); }

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    internal static class Patch_Downed_Death
    {
        /// <summary>
        /// Vanilla CheckDeath runs unless InterceptDeath takes over a living player at zero health.
        /// </summary>
        private static bool Prefix(Character __instance) =>
            !(__instance is Player player) || player.GetHealth() > 0f || player.IsDead() || !Downed.InterceptDeath(player);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    internal static class Patch_Downed_Register
    {
        /// <summary>
        /// Registers the revive RPCs on every player instance as it wakes.
        /// </summary>
        private static void Postfix(Player __instance) => Downed.Register(__instance);
    }

    // Downed Icewindheim players are invulnerable to every damage event.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class Patch_Downed_Damage
    {
        private static bool Prefix(Character __instance) => !Downed.IsDowned(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class Patch_Downed_Controls
    {
        /// <summary>
        /// Zeroes movement and every combat and movement flag before vanilla applies them.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
            ref bool autoRun, ref bool dodge)
        {
            if (!Downed.IsDowned(__instance)) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
                jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class Patch_Downed_Interact
    {
        private static bool Prefix(Player __instance, GameObject go)
        {
            // A downed character cannot interact with anything.
            if (Downed.IsDowned(__instance)) return false;
            var target = go?.GetComponentInParent<Player>();
            // Interacting with any part of a downed player becomes a hold pulse instead of the
            // normal interaction, and returning false skips vanilla.
            if (target == null || !Downed.IsDowned(target)) return true;
            Downed.SendHold(__instance, target);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    internal static class Patch_Downed_Hover
    {
        /// <summary>
        /// Only viewers who are not the downed player and not hostile to them see the countdown,
        /// read from the synced LeftKey and rounded up.
        /// </summary>
        private static void Postfix(Player __instance, ref string __result)
        {
            if (!Downed.IsDowned(__instance)) return;
            var local = Player.m_localPlayer;
            if (local == null || local == __instance || BaseAI.IsEnemy(local, __instance)) return;
            __result = __instance.GetPlayerName() + " — Downed (" + Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(Downed.LeftKey)) + " s)\n" +
                "[<color=yellow>$KEY_Use</color>] Hold to revive";
        }
    }
}
