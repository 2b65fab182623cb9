/*
 * Status effects for control spells and Goodberry. SE_TW's SetLevel, Setup and Stop drive the
 * OnLevelSet, OnStart and OnEnd hooks used here. Each control effect limits who it lands on
 * through CanAdd, and several end early by setting _dead, which SE_TW.IsDone reads. Restrained
 * holds speed at zero and keeps EntangleAura told about the hold. Goodberry is a plain SE_Stats
 * heal over time filled from config.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using FennoTia.Bestiary;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    public class SE_TW_Restrained : SE_TW
    {
        public override bool CanAdd(Character character)
        { return SpellStatus.PassLegendary(character); }

        public override void ModifySpeed(float baseSpeed, ref float speed,
                                         Character character, Vector3 dir) { speed = 0f; }

        protected override void OnLevelSet()
        {
            // Clears any earlier early end, so a fresh level set leaves the restraint running.
            _dead = false;
            if (m_character != null)
            {
                TWLog.Info($"[Entangle] owner applied restraint: {Utils.GetPrefabName(m_character.gameObject)} {m_character.GetZDOID()}, cast {Nonce}, {m_ttl:0.0}s, DC {Dc}.");
                SpellStatus.ControlFeedback(m_character, "$tw_se_restrained");
                // Resets the re-announce timer, so the next announce waits a full interval after
                // this one.
                _sinceAnnounce = 0f;
                EntangleAura.AnnounceHeld(m_character, GetRemaningTime());
            }
        }

        private float _sinceAnnounce;
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null) return;
            // A dead target marks the effect done and gets no further re-announces.
            if (m_character.IsDead()) { _dead = true; return; }
            _sinceAnnounce += dt;
            if (EntangleAuraRules.ShouldReannounceHeld(_sinceAnnounce)) { _sinceAnnounce = 0f; EntangleAura.AnnounceHeld(m_character, GetRemaningTime()); }
        }
        protected override void OnEnd() { EntangleAura.EndHeld(m_character); }
    }

    public class SE_TW_Frightened : SE_TW
    {
        public override bool CanAdd(Character character)
        { return SpellStatus.PassLegendary(character); }
    }

    public class SE_TW_Held : SE_TW
    {
        public override bool CanAdd(Character character) { return SpellAdditions.IsHumanoid(character); }
        /// <summary>
        /// A successful save against the caster's DC ends the hold. With Dc at 0 or below, taking
        /// damage never rechecks.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Concentration-style recheck: taking damage may end the hold.
            if (_dead || m_character == null || Dc <= 0) return;
            if (SpellMath.TargetSaves(Dc, m_character)) _dead = true;
        }
    }

    public class SE_TW_Asleep : SE_TW
    {
        public override bool CanAdd(Character character)
        { return character != null && !character.IsBoss(); }

        /// <summary>
        /// Puts the AI to sleep only if it is not already sleeping. Characters without a MonsterAI
        /// are left as they are.
        /// </summary>
        protected override void OnStart()
        {
            MonsterAI ai = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
            if (ai != null && !ai.IsSleeping()) ai.Sleep();
        }

        protected override void OnEnd()
        {
            MonsterAI ai = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
            if (ai != null && ai.IsSleeping()) ai.Wakeup();
        }

        /// <summary>
        /// Any hit with positive total damage ends the effect, and OnEnd then wakes the AI. Hits
        /// with zero damage leave it asleep.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker)
        { if (hit.GetTotalDamage() > 0f) _dead = true; }
    }

    public class SE_TW_Incapacitated : SE_TW
    {
        public override bool CanAdd(Character character) { return character != null && !character.IsBoss(); }
        public override void OnDamaged(HitData hit, Character attacker)
        { if (hit.GetTotalDamage() > 0f) _dead = true; }
    }

    public class SE_TW_Goodberry : SE_Stats
    {
        /// <summary>
        /// Fills the heal-over-time fields from config with one-second ticks. The lifetime is set
        /// half a second past the heal duration, so 10 s of healing gives an m_ttl of 10.5.
        /// </summary>
        public void Configure()
        {
            m_healthOverTime = SpellCfg.GoodberryHeal.Value;
            m_healthOverTimeDuration = SpellCfg.GoodberrySeconds.Value;
            m_healthOverTimeInterval = 1f;
            m_ttl = SpellCfg.GoodberrySeconds.Value + 0.5f;
        }
        /// <summary>
        /// Configure runs before base.Setup, so the config values are in place when setup runs.
        /// </summary>
        public override void Setup(Character character) { Configure(); base.Setup(character); }
    }
}
