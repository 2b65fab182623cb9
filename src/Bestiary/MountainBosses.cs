/*
 * Adds party-scaled health and damage and extra moves to four boss ids. BossConfig binds per-boss
 * settings and hooks the damage pipeline; For returns settings only for an enabled boss when
 * vanilla mode is off. MountainEncounter runs on the boss's owner and keeps one telegraphed ground
 * attack queued in networked fields, resolving it when its time comes. Each resolved hit carries
 * its attack kind as Marker plus an offset in m_itemLevel and the save DC in m_skillLevel, which
 * Incoming reads on the struck local player. A phase two starts at half health. For Bonemass, a
 * twin takes half its health, and SplitDamage keeps the boss from dying while the twin lives.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Rules;
using FennoTia.Spells;
using UnityEngine;
namespace FennoTia.Bestiary
{
    internal static class BossConfig
    {
        /// <summary>
        /// Config entries for one boss id.
        /// </summary>
        internal sealed class Values { internal ConfigEntry<bool> Enabled; internal ConfigEntry<float> Health, Damage; internal ConfigEntry<int> SaveDc; }
        internal static readonly Dictionary<string, Values> Bosses = new Dictionary<string, Values>();
        internal static ConfigEntry<bool> Vanilla;
        internal static ConfigEntry<float> ActionSeconds, LairSeconds, ExtraHealth, ExtraDamage;
        /// <summary>
        /// A hit whose m_itemLevel lies from Marker to Marker + 5 is a boss ground attack, and the
        /// offset is the MountainAttack kind.
        /// </summary>
        internal const int Marker = 29750;
        /// <summary>
        /// Before Init runs, Vanilla is null and For treats every boss as unmanaged.
        /// </summary>
        internal static void Init()
        {
            Vanilla = TWConfig.Bind("Bosses", "VanillaBosses", false, "Use native boss mechanics, names and scaling only.");
            ActionSeconds = TWConfig.Bind("Bosses", "LegendaryActionSeconds", 10f, "Seconds between extra boss moves.", new AcceptableValueRange<float>(3f, 120f));
            LairSeconds = TWConfig.Bind("Bosses", "LairActionSeconds", 20f, "Seconds between marked ground attacks.", new AcceptableValueRange<float>(5f, 180f));
            ExtraHealth = TWConfig.Bind("Bosses", "ExtraHealthPerPlayer", 0.10f, "Additional effective HP per extra player, on top of vanilla's 30%.", new AcceptableValueRange<float>(0f, 1f));
            ExtraDamage = TWConfig.Bind("Bosses", "ExtraDamagePerPlayer", 0.02f, "Additional outgoing damage per extra player, on top of vanilla's 4%.", new AcceptableValueRange<float>(0f, 1f));
            // Default DCs are 10, 12, 14 and 16, in the order the ids are listed.
            foreach (string id in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon" })
                Bosses[id] = new Values {
                    Enabled = TWConfig.Bind("Bosses", id + "Enabled", true, "Enable the Mountain framework for " + id + "."),
                    SaveDc = TWConfig.Bind("Bosses", id + "SaveDc", id == "Eikthyr" ? 10 : (id == "gd_king" ? 12 : id == "Bonemass" ? 14 : 16), "Saving throw DC for this boss's extra actions.", new AcceptableValueRange<int>(5, 30)),
                    Health = TWConfig.Bind("Bosses", id + "HealthMultiplier", 1.2f, "Effective HP multiplier. Does not replace native health or drops.", new AcceptableValueRange<float>(.25f, 10f)),
                    Damage = TWConfig.Bind("Bosses", id + "DamageMultiplier", 1f, "Outgoing damage multiplier.", new AcceptableValueRange<float>(.1f, 5f))};
            DamagePipeline.AddIncoming(90, "tw.boss.scaling", Incoming);
            DamagePipeline.AddFinal(475, "tw.boss.split", SplitDamage);
        }
        /// <summary>
        /// Applies only to a managed Bonemass, and only when the hit would kill it. If its twin's
        /// stored health is still above 0, the damage is capped to leave 1 HP. For example, 250
        /// damage against 200 health becomes 199.
        /// </summary>
        private static void SplitDamage(Character target, HitData hit, ref float damage)
        {
            if (For(target) == null || Utils.GetPrefabName(target.gameObject) != "Bonemass" || damage < target.GetHealth()) return;
            ZDO self = SwampUtil.Zdo(target); if (self == null) return;
            ZDO twin = ZDOMan.instance?.GetZDO(self.GetZDOID("TW_splitTwin"));
            if (twin != null && twin.GetFloat(ZDOVars.s_health, 0f) > 0f) damage = Mathf.Max(0f, target.GetHealth() - 1f);
        }
        internal static Values For(Character c)
        {
            if (c == null || (Vanilla?.Value ?? true)) return null;
            if (!Bosses.TryGetValue(Utils.GetPrefabName(c.gameObject), out Values value) || !value.Enabled.Value) return null;
            return value;
        }
        /// <summary>
        /// Incoming hits on a managed boss are divided by its party multiplier. Hits from a managed
        /// boss are multiplied by its damage setting times 1 + ExtraDamage per extra player. For
        /// example, 1 * (1 + 0.02 * 3) = 1.06.
        /// </summary>
        private static void Incoming(Character target, HitData hit)
        {
            Values self = For(target);
            if (self != null) hit.m_damage.Modify(1f / MountainRules.PartyMultiplier(self.Health.Value, ExtraHealth.Value, ExtraPlayers(target)));
            Character attacker = hit.GetAttacker();
            Values attackerRules = For(attacker);
            if (attackerRules != null) hit.m_damage.Modify(attackerRules.Damage.Value * (1f + ExtraDamage.Value * ExtraPlayers(attacker)));
            // Only the client whose local player was hit handles a marked boss attack.
            if (target != Player.m_localPlayer || hit.m_itemLevel < Marker || hit.m_itemLevel > Marker + 5) return;
            MountainAttack k = (MountainAttack)(hit.m_itemLevel - Marker);
            // The DC comes from m_skillLevel, clamped to 5..30, and the save uses DEX.
            bool saved = MountainFeatures.PlayerSave(Player.m_localPlayer, Mathf.Clamp((int)hit.m_skillLevel, 5, 30), Stat.DEX);
            hit.m_damage.Modify(MountainFeatures.AreaFraction(CharacterApi.Local, saved));
            // A successful save removes the knockback, and only a failed save roots. Frost slows
            // whether or not the save succeeds.
            if (saved) hit.m_pushForce = 0;
            if (!saved && k == MountainAttack.Roots) SpellStatus.Apply(target, SpellStatus.H_Rooted, 3, 0, 0);
            if (k == MountainAttack.Frost) SpellStatus.Apply(target, SpellStatus.H_Slowed, 5, 0, 40);
        }
        /// <summary>
        /// Counts the players beyond the first, never below 0. Without a Game instance the count is
        /// 0.
        /// </summary>
        internal static int ExtraPlayers(Character c) => Mathf.Max(0, (Game.instance != null ? Game.instance.GetPlayerDifficulty(c.transform.position) : 1) - 1);
    }
    /// <summary>Owner-run, party-scaled extra boss moves: telegraphed ground attacks, summoned minions and a second phase.</summary>
    public sealed class MountainEncounter : MonoBehaviour
    {
        private Character _c; private string _id, _nativeName; private float _tick, _replay, _icePulse;
        /// <summary>
        /// Milliseconds of network time, or local time when there is no network.
        /// </summary>
        private static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerMillisecond : (long)(Time.time * 1000);
        private static long After(float seconds) => Now + (long)(seconds * 1000);
        private void Awake() { _c = GetComponent<Character>(); _id = Utils.GetPrefabName(gameObject); _nativeName = _c?.m_name; }
        internal static void Attack(Character c, Vector3 point, float radius, float power, MountainAttack kind, float delay)
        {
            // Only the owner queues an attack, and only one attack can be pending at a time.
            // Another call while TW_actionAt is set does nothing. The ground is snapped and all
            // fields are stored before the marker shows.
            if (c?.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            if (c.GetComponent<MountainEncounter>() == null) c.gameObject.AddComponent<MountainEncounter>();
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo.GetLong("TW_actionAt") > 0) return;
            if (SpellAim.GroundNear(point, out float y, 2f, 10f)) point.y = y;
            zdo.Set("TW_actionPos", point); zdo.Set("TW_actionRadius", radius); zdo.Set("TW_actionPower", power); zdo.Set("TW_actionKind", (int)kind); zdo.Set("TW_actionAt", After(delay));
            SpellFx.Danger("boss_action", point, radius, delay, c.GetZDOID());
        }
        private void Update()
        {
            // Runs every 0.1 s at most.
            if (_c == null || _c.IsDead() || Time.time < _tick) return; _tick = Time.time + .1f;
            ZNetView view = _c.m_nview; if (view == null || !view.IsValid()) return; ZDO zdo = view.GetZDO(); BossConfig.Values cfg = BossConfig.For(_c);
            bool managed = BossConfig.Bosses.ContainsKey(_id);
            // Set on every client, so non-owners show the same name. A boss that stops being
            // managed gets its native name back.
            _c.m_name = managed && cfg != null ? BossName(_id) : _nativeName;
            if (!view.IsOwner()) return;
            // A boss that is disabled or in vanilla mode drops any pending attack and its marker.
            if (managed && cfg == null) { zdo.Set("TW_actionAt", 0L); SpellFx.Stop("boss_action", _c.GetZDOID()); return; }
            // While an ice field is active, it pulses once a second, showing a marker and slowing
            // the boss's enemies inside the radius.
            long now = Now, at = zdo.GetLong("TW_actionAt"); if (now < zdo.GetLong("TW_iceUntil") && Time.time >= _icePulse) {
                _icePulse = Time.time + 1; Vector3 ip = zdo.GetVec3("TW_icePos", transform.position); float ir = zdo.GetFloat("TW_iceRadius", 4); SpellFx.Danger("boss_ice", ip, ir, 1.5f, _c.GetZDOID(), "ice");
                foreach (Character v in Character.GetAllCharacters()) if (v != null && !v.IsDead() && BaseAI.IsEnemy(_c, v) && Vector3.Distance(v.transform.position, ip) < ir + v.GetRadius()) SpellStatus.Apply(v, SpellStatus.H_Slowed, 1.5f, 0, 40);
            }
            // The rain effect for the Frost kind plays once, in the last 450 ms. TW_rainAt stops it
            // repeating. TW_actionAt is cleared before Resolve so a new action can queue. Until
            // then the marker is sent again every 0.5 s with the time left, for example 1.8 s at
            // 1800 ms.
            if (at > 0) { if (at - now <= 450 && now < at && zdo.GetInt("TW_actionKind") == (int)MountainAttack.Frost && zdo.GetLong("TW_rainAt") != at) { zdo.Set("TW_rainAt", at); SpellFx.Rain("ice", zdo.GetVec3("TW_actionPos", transform.position), zdo.GetFloat("TW_actionRadius", 4)); } if (now >= at) { zdo.Set("TW_actionAt", 0L); SpellFx.Stop("boss_action", _c.GetZDOID()); Resolve(zdo.GetVec3("TW_actionPos", transform.position), zdo.GetFloat("TW_actionRadius", 4), zdo.GetFloat("TW_actionPower", 30), (MountainAttack)zdo.GetInt("TW_actionKind", (int)MountainAttack.Frost)); } else if (Time.time >= _replay) { _replay = Time.time + .5f; SpellFx.Danger("boss_action", zdo.GetVec3("TW_actionPos", transform.position), zdo.GetFloat("TW_actionRadius", 4), (at - now) / 1000f, _c.GetZDOID()); } }
            // All steps below run only for an enabled boss.
            if (cfg == null) return;
            // Out of combat at 99.5% health or more, more than 60 s after the last combat tick,
            // the phase, lair and use counters are reset. TW_lastCombat falls back to now, so a
            // boss that has never fought is not reset.
            Character target = (_c.GetBaseAI() as MonsterAI)?.GetTargetCreature(); if (target == null || target.IsDead()) { if (_c.GetHealth() >= _c.GetMaxHealth() * .995f && now - zdo.GetLong("TW_lastCombat", now) > 60000) { zdo.Set("TW_lrUsed", 0); zdo.Set("TW_phase2", false); zdo.Set("TW_lairAt", 0L); zdo.Set("TW_lastCombat", now); } return; }
            // The first combat tick schedules both timers.
            zdo.Set("TW_lastCombat", now); if (zdo.GetLong("TW_lairAt") <= 0) { zdo.Set("TW_lairAt", After(BossConfig.LairSeconds.Value)); zdo.Set("TW_legendAt", After(BossConfig.ActionSeconds.Value)); }
            // Phase two starts once, on the first tick at or below half health. The flag is
            // stored, so it survives a change of owner.
            if (!zdo.GetBool("TW_phase2") && _c.GetHealth() <= _c.GetMaxHealth() * .5f) { zdo.Set("TW_phase2", true); SpellFx.OneShot("fx_guardstone_activate", _c.GetCenterPoint(), Vector3.up); PhaseTwo(); }
            // A lair attack comes before a legendary action and ends the tick. It hits radius 6 at
            // the target after a 2.5 s warning.
            if (now >= zdo.GetLong("TW_lairAt")) { zdo.Set("TW_lairAt", After(BossConfig.LairSeconds.Value)); Attack(_c, target.transform.position, 6, Power(), Kind(), 2.5f); return; }
            if (now < zdo.GetLong("TW_legendAt")) return;
            zdo.Set("TW_legendAt", After(BossConfig.ActionSeconds.Value));
            if (_id == "gd_king") Spawn("TW_TwigBlight", 1);
            else if (_id == "Bonemass") Spawn(zdo.GetBool("TW_phase2") ? "TW_Ghoul" : "TW_Zombie", 1);
            else if (_id == "Dragon")
            {
                // The Dragon's wing attack hits around the dragon itself. Players within 22 m are
                // also given fear, tested against the boss's DC.
                Attack(_c, transform.position, 10, 30, MountainAttack.Wing, 1.2f);
                foreach (Player player in Player.GetAllPlayers()) if (player != null && Vector3.Distance(player.transform.position, transform.position) < 22) SpellStatus.Apply(player, StringExtensionMethods.GetStableHashCode("SE_TW_DragonFear"), 4, cfg.SaveDc.Value);
            }
            else Attack(_c, target.transform.position, 3, Power() * .6f, Kind(), 1.5f);
        }
        private MountainAttack Kind() => _id == "Eikthyr" ? MountainAttack.Lightning : (_id == "gd_king" ? MountainAttack.Roots : (_id == "Bonemass" ? MountainAttack.Rot : MountainAttack.Frost));
        private float Power() => _id == "Eikthyr" ? 20 : (_id == "gd_king" ? 30 : (_id == "Bonemass" ? 45 : 60));
        private static string BossName(string id) => id == "Eikthyr" ? "Storm Stag" : (id == "gd_king" ? "Elder Treant" : (id == "Bonemass" ? "Bonemass, the Rot Mass" : "Ancient White Dragon"));
        /// <summary>
        /// Bonemass gives half its current health to a twin, so 1000 becomes 500 and 500. If no
        /// twin spawns, the boss's health is restored to its full value.
        /// </summary>
        private void PhaseTwo()
        {
            if (_id == "Eikthyr") Spawn("TW_StormDeer", 2);
            else if (_id == "gd_king") Spawn("TW_NeedleBlight", 2);
            else if (_id == "Bonemass") { float half = _c.GetHealth() * .5f; _c.SetHealth(half); Character twin = Spawn("TW_BlackPudding", 1); if (twin != null) { twin.SetMaxHealth(half); twin.SetHealth(half); ZDO z = twin.m_nview.GetZDO(); z.Set(SwampUtil.GenKey, 99); z.Set("TW_bossMinionEnd", long.MaxValue); _c.m_nview.GetZDO().Set("TW_splitTwin", twin.GetZDOID()); } else _c.SetHealth(half * 2); }
        }
        /// <summary>
        /// Counts living minions whose master is this boss and stops at 4 in total. With 3 alive
        /// and a count of 2, one spawns. A failed spawn still counts towards the cap. Minions have
        /// no drops and give no XP. The method returns the last spawned character, or null.
        /// </summary>
        private Character Spawn(string prefab, int count)
        {
            int have = 0;
            foreach (Character c in Character.GetAllCharacters()) if (c != null && !c.IsDead() && SwampUtil.MasterOf(c) == _c.GetZDOID()) have++;
            Character last = null; for (int i = 0; i < count && have < 4; i++, have++) { GameObject g = SwampUtil.SpawnNear(prefab, transform, 4f, 8f); if (g == null) continue; last = g.GetComponent<Character>(); ZDO z = SwampUtil.Zdo(g.transform); if (z != null) { z.Set("TW_master", _c.GetZDOID()); z.Set(SwampUtil.XpKey, 0f); z.Set("TW_bossMinion", true); z.Set("TW_bossMinionEnd", After(120)); } CharacterDrop drop = g.GetComponent<CharacterDrop>(); if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>(); }
            return last;
        }
        /// <summary>
        /// Frost also leaves an 8 s ice field. Wing and Roots deal blunt damage. Every enemy within
        /// the radius plus its own radius is hit. The DC falls back to 12 if the boss is no longer
        /// managed.
        /// </summary>
        private void Resolve(Vector3 point, float radius, float power, MountainAttack kind)
        {
            if (kind == MountainAttack.Frost) { ZDO z = _c.m_nview.GetZDO(); z.Set("TW_iceUntil", After(8)); z.Set("TW_icePos", point); z.Set("TW_iceRadius", radius); }
            SpellFx.Scatter(kind == MountainAttack.Frost ? "fx_iceshard_hit" : (kind == MountainAttack.Lightning ? "fx_lightningweapon_hit" : "fx_gdking_rootspawn"), point, radius);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !BaseAI.IsEnemy(_c, c) || Vector3.Distance(c.transform.position, point) > radius + c.GetRadius()) continue;
                HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized, m_pushForce = kind == MountainAttack.Wing ? 35 : 0, m_itemLevel = (short)(BossConfig.Marker + (int)kind), m_dodgeable = true, m_blockable = true }; hit.SetAttacker(_c);
                hit.m_skillLevel = BossConfig.For(_c)?.SaveDc.Value ?? 12;
                if (kind == MountainAttack.Frost) hit.m_damage.m_frost = power; else if (kind == MountainAttack.Lightning) hit.m_damage.m_lightning = power; else if (kind == MountainAttack.Rot) hit.m_damage.m_poison = power; else hit.m_damage.m_blunt = power;
                c.Damage(hit);
            }
        }
    }
    /// <summary>
    /// The player's MAG save result is stored in _dead, and the feedback appears only when the save
    /// fails. While the status is active, speed becomes 65% and outgoing damage 75%.
    /// </summary>
    public sealed class SE_TW_DragonFear : SE_TW { protected override void OnLevelSet() { _dead = m_character is Player player && Features.MountainFeatures.PlayerSave(player, Dc, Stat.MAG); if (!_dead) SpellStatus.ControlFeedback(m_character, "Frightened"); } public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= .65f; } public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { hitData.m_damage.Modify(.75f); } }
}
