/*
 * Lets a Cleric or Paladin send a dead ally back to their tombstone and restore the skill levels
 * that death took. When the local player dies, hooks on Player.OnDeath compare skill levels before
 * and after, keep the losses in a record saved as JSON in the player's custom data, and
 * TombStone.Setup ties that record to the new stone. A caster aims at the stone and sends a
 * request to whichever peer owns it; that peer checks class, level, range and the return window,
 * then broadcasts an offer that only the dead player's client accepts. Tick then prompts the
 * player, respawns, teleports and empties the stone, and the TakeAll hook refunds the skills once
 * and marks the record consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using FennoTia.Core;

namespace FennoTia.Spells
{
    internal static class Revivify
    {
        internal const string SaveKey = "TW_RevivifyLoss";
        private const string OfferRpc = "TW_RevivifyOffer";
        private const string RequestRpc = "TW_RevivifyRequest";
        /// <summary>
        /// The local player's latest death record. It is null until a death or a load, and it is
        /// replaced on each new death.
        /// </summary>
        private static RevivifyRecord Current;
        /// <summary>
        /// Id of the tombstone whose offer is in progress, or None when no offer is active.
        /// ReceiveOffer ignores new offers while this is set.
        /// </summary>
        private static ZDOID _pending = ZDOID.None;
        private static Vector3 _position;
        private static bool _accepted, _teleported, _prompt;
        /// <summary>
        /// Time.time before which Tick won't retry a respawn request or a pickup, which holds each
        /// retry to once per second.
        /// </summary>
        private static float _retryAt;

        /// <summary>
        /// Ticks are 100 ns units, so dividing by 1e7 gives seconds. With death = T, now = T +
        /// 300,000,000 and a 60 s window, 30 s have passed and the result is true. A zero or
        /// missing death time fails, and so does a clock that reads earlier than the death.
        /// </summary>
        internal static bool InWindow(long now, long death, float seconds)
        { return death > 0 && now >= death && (now - death) / 1e7 <= seconds; }
        internal static bool ClaimMatches(RevivifyRecord record, long owner, ZDOID stone) { return record != null && !record.Consumed && record.Owner == owner && record.Stone == stone; }
        internal static float Refund(float current, float lost)
        {
            // Non-finite values become 0, negatives are clamped to 0, and the sum is capped at
            // 100. For example, 40 + 12 gives 52, and 95 + 10 gives 100.
            if (float.IsNaN(current) || float.IsInfinity(current)) current = 0f;
            if (float.IsNaN(lost) || float.IsInfinity(lost)) lost = 0f;
            return Math.Min(100f, Math.Max(0f, current) + Math.Max(0f, lost));
        }

        internal static void Init() { }
        /// <summary>
        /// Only the offer is a routed RPC. The request is registered on each tombstone's own view
        /// in RegisterStone.
        /// </summary>
        internal static void RegisterRpc()
        { ZRoutedRpc.instance.Register<ZDOID, long, Vector3, float>(OfferRpc, ReceiveOffer); }

        private static TombStone Aimed(CastCtx ctx)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 origin = cam != null ? cam.position : ctx.P.GetEyePoint();
            Vector3 direction = cam != null ? cam.forward : ctx.P.GetLookDir();
            // The ray is lengthened by the eye-to-body distance, so reach is measured from the
            // player's body. The distance check below enforces the real range.
            if (!Physics.Raycast(origin, direction, out RaycastHit hit,
                    ctx.S.Range + Vector3.Distance(origin, ctx.P.transform.position), SpellAim.RayMask)) return null;
            var stone = hit.collider.GetComponentInParent<TombStone>();
            return stone != null && Vector3.Distance(ctx.P.transform.position, stone.transform.position) <= ctx.S.Range ? stone : null;
        }
        internal static bool Check(CastCtx ctx, out string fail)
        {
            fail = null;
            var stone = Aimed(ctx);
            if (stone == null) { fail = "Aim at a fallen ally's tombstone."; return false; }
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            // A player's own tombstone is refused, since Revivify only works on someone else's.
            if (stone.GetOwner() == ctx.P.GetPlayerID()) { fail = "Revivify needs a fallen ally."; return false; }
            if (!InWindow(ZNet.instance.GetTime().Ticks, zdo.GetLong(ZDOVars.s_timeOfDeath, 0), SpellTuning.Get("RevivifyWindowSeconds")))
            { fail = "This tombstone is outside Revivify's return window."; return false; }
            return true;
        }
        internal static bool Cast(CastCtx ctx, out string fail)
        {
            if (!Check(ctx, out fail)) return false;
            Aimed(ctx).GetComponent<ZNetView>().InvokeRPC(RequestRpc, ctx.P.GetZDOID(), SpellTuning.Get("RevivifyWindowSeconds"));
            return true;
        }
        internal static void RegisterStone(TombStone stone)
        {
            ZNetView view = stone.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            view.Register<ZDOID, float>(RequestRpc, (sender, casterId, window) =>
            {
                // Only the peer that owns the stone answers, so each request produces at most one
                // offer.
                if (!view.IsOwner()) return;
                var player = ZNetScene.instance.FindInstance(casterId)?.GetComponent<Player>();
                // The sender must own the caster's ZDO, which ties the request to the peer that
                // actually controls the caster. A dead or downed caster is refused.
                if (player == null || player.m_nview.GetZDO().GetOwner() != sender || player.IsDead() || Downed.IsDowned(player)) return;
                if (player.GetPlayerID() == stone.GetOwner() || Vector3.Distance(player.transform.position, stone.transform.position) > SpellData.Find("revivify").Range) return;
                ClassId classId = CharacterApi.ClassOf(player);
                // The request passes only for a Cleric of level 5 or higher, or a Paladin of level
                // 9 or higher. A level 7 Paladin fails the first test and then the inner one, so
                // it returns.
                if (classId != ClassId.Cleric || CharacterApi.LevelOf(player) < 5)
                    if (classId != ClassId.Paladin || CharacterApi.LevelOf(player) < 9) return;
                // The window sent by the caster can shorten the check but never lengthen it past
                // this peer's own setting.
                float duration = Mathf.Min(window, SpellTuning.Get("RevivifyWindowSeconds"));
                if (!InWindow(ZNet.instance.GetTime().Ticks, view.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0), duration)) return;
                // Target 0 sends the offer to every peer. ReceiveOffer filters by owner and by
                // record.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, OfferRpc, view.GetZDO().m_uid, stone.GetOwner(), stone.transform.position, duration);
            });
        }
        private static void ReceiveOffer(long sender, ZDOID stone, long owner, Vector3 position, float window)
        {
            Player player = Player.m_localPlayer;
            // The offer is taken only if it names this player, matches the unconsumed record's
            // stone, and no prompt or other offer is active.
            if (player == null || player.GetPlayerID() != owner || Current == null || Current.Owner != owner || Current.Consumed || Current.Stone != stone || _prompt || !_pending.IsNone()) return;
            _pending = stone; _position = position; _accepted = _teleported = false;
        }
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _pending.IsNone() || Current == null) return;
            // If the record changed since the offer, for example it was consumed or replaced by a
            // new death, the pending offer is dropped.
            if (!ClaimMatches(Current, player.GetPlayerID(), _pending)) { _pending = ZDOID.None; _accepted = false; return; }
            if (!_accepted)
            {
                // _prompt keeps the popup from being pushed again each tick. Yes sets _accepted;
                // No abandons the offer.
                if (_prompt || UnifiedPopup.instance == null) return; _prompt = true;
                UnifiedPopup.Push(new YesNoPopup("Revivify", "Return to your tombstone?", () => { UnifiedPopup.Pop(); _prompt = false; _accepted = true; }, () => { UnifiedPopup.Pop(); _prompt = false; _pending = ZDOID.None; }));
                return;
            }
            if (player.IsDead()) { if (Time.time >= _retryAt) { _retryAt = Time.time + 1f; Game.instance.RequestRespawn(0f, true); } return; }
            // _teleported is set only when TeleportTo reports success, so a refused teleport is
            // tried again on the next tick.
            if (!_teleported) { if (player.TeleportTo(_position + Vector3.up * .5f, Quaternion.identity, true)) _teleported = true; return; }
            // The pickup waits until the teleport has finished, then tries at most once per second
            // until it succeeds.
            if (player.IsTeleporting() || Time.time < _retryAt) return; _retryAt = Time.time + 1f;
            TombStone stone = ZNetScene.instance.FindInstance(_pending)?.GetComponent<TombStone>(); if (stone == null) return;
            if (Vector3.Distance(player.transform.position, stone.transform.position) > 5f) return;
            // If not everything fits, the loop keeps retrying each second, so the player can free
            // space and the pickup then goes ahead.
            if (!GearFits(player.GetInventory(), stone.GetComponent<Container>().GetInventory()))
            { player.Message(MessageHud.MessageType.Center, "Make room to recover all your tombstone gear."); return; }
            // A successful TakeAll reaches Recovered through the OnTakeAllSuccess patch.
            stone.GetComponent<Container>().TakeAll(player);
        }
        private static bool GearFits(Inventory inventory, Inventory grave)
        {
            // An empty inventory of the same size is filled with copies of the current items and
            // then the grave items. Stacking is included in the test, and the real inventories are
            // not touched.
            var probe = new Inventory("Revivify capacity check", null, inventory.GetWidth(), inventory.GetHeight());
            foreach (var item in inventory.GetAllItems()) if (!probe.AddItem(item.Clone())) return false;
            foreach (var item in grave.GetAllItems()) if (!probe.AddItem(item.Clone())) return false;
            return true;
        }

        internal static Dictionary<int, float> BeforeDeath(Player player)
        {
            // A null result makes AfterDeath skip other players through Harmony's __state.
            if (player != Player.m_localPlayer) return null;
            // DeathTicks starts from the game clock here. BindStone replaces it with the stone's
            // own time of death.
            Current = new RevivifyRecord { Owner = player.GetPlayerID(), DeathTicks = ZNet.instance.GetTime().Ticks };
            _pending = ZDOID.None;
            return player.GetSkills().m_skillData.ToDictionary(kv => (int)kv.Key, kv => kv.Value.m_level);
        }
        internal static void BindStone(TombStone stone)
        {
            if (Current == null || stone.GetOwner() != Current.Owner) return;
            ZDO zdo = stone.GetComponent<ZNetView>().GetZDO();
            Current.StoneUser = zdo.m_uid.UserID; Current.StoneId = zdo.m_uid.ID;
            Current.DeathTicks = zdo.GetLong(ZDOVars.s_timeOfDeath, 0);
        }
        internal static void AfterDeath(Player player, Dictionary<int, float> before)
        {
            if (before == null || Current == null) return;
            foreach (var kv in before)
            {
                float after = player.GetSkills().GetSkill((Skills.SkillType)kv.Key).m_level;
                // Losses are clamped at zero. A level of 30 before and 28.5 after records a loss
                // of 1.5.
                Current.Lost[kv.Key] = Math.Max(0f, kv.Value - after);
            }
            Save(player);
        }
        private static void Save(Player player)
        { if (Current != null && Current.Owner == player.GetPlayerID()) player.m_customData[SaveKey] = JsonConvert.SerializeObject(Current); }
        internal static void Loaded(Player player)
        {
            if (player != Player.m_localPlayer) return;
            // The client that just died still holds its run's record in memory;
            // rebuilding it from the stale customData would bind a later, unrelated
            // death to the old run's DeathTicks (an arbitrarily long window).
            if (Current != null && Current.Owner == player.GetPlayerID()) { Save(player); return; }
            // A missing or unreadable saved record leaves Current null, so no offer will match.
            Current = null;
            if (player.m_customData.TryGetValue(SaveKey, out string raw))
                try { Current = JsonConvert.DeserializeObject<RevivifyRecord>(raw); }
                catch (Exception e) { TWLog.Warn("[Revivify] saved loss record unreadable: " + e.Message); }
        }
        internal static void Recovered(TombStone stone)
        {
            // Require the player's own click too (_accepted): a tombstone
            // restoring a persisted partial loss when the player dies again
            // must not refund or consume the new run's window.
            if (!_accepted || Current == null || Current.Consumed || stone.GetComponent<ZNetView>().GetZDO().m_uid != _pending) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != Current.Owner) return;
            // Items still left in the stone mean the pickup was incomplete, so nothing is
            // refunded. Tick keeps retrying because _pending stays set.
            if (stone.GetComponent<Container>().GetInventory().NrOfItems() > 0) return;
            foreach (var lost in Current.Lost)
            {
                var skill = player.GetSkills().GetSkill((Skills.SkillType)lost.Key);
                skill.m_level = Refund(skill.m_level, lost.Value);
            }
            // Consumed is saved before _pending is cleared, so neither a reload nor a later offer
            // can refund these losses twice.
            Current.Consumed = true; Save(player); _pending = ZDOID.None; _accepted = false;
            HealFx.Revived(player);
            player.Message(MessageHud.MessageType.Center, "Revivify: your lost skills are restored.");
        }
    }
    /// <summary>
    /// The prefix passes the skill snapshot taken before death to the postfix through __state.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class Patch_Revivify_Death { static void Prefix(Player __instance, out Dictionary<int, float> __state){ __state = Revivify.BeforeDeath(__instance); } static void Postfix(Player __instance, Dictionary<int, float> __state){ Revivify.AfterDeath(__instance, __state); } }
    /// <summary>
    /// Each tombstone that wakes registers the request handler on its view.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Awake))]
    internal static class Patch_Revivify_StoneRpc { static void Postfix(TombStone __instance){ Revivify.RegisterStone(__instance); } }
    /// <summary>
    /// Setup marks the moment a tombstone is created for a death, which is when the record is bound
    /// to it.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
    internal static class Patch_Revivify_Stone { static void Postfix(TombStone __instance){ Revivify.BindStone(__instance); } }
    /// <summary>
    /// On load, an in-memory record is saved again, or the saved one is read back.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Patch_Revivify_Load { static void Postfix(Player __instance){ Revivify.Loaded(__instance); } }
    /// <summary>
    /// Runs after a successful take-all and triggers the skill refund.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
    internal static class Patch_Revivify_Recovered { static void Postfix(TombStone __instance){ Revivify.Recovered(__instance); } }
}
