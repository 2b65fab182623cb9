using System;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Effects;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Carries the per-cast strength and DC. Clones share this code object, not the numbers.</summary>
    public class SE_TW : StatusEffect
    {
        public int Nonce;
        /// <summary>What the cast chose as this effect's strength.</summary>
        public int Param;
        /// <summary>
        /// The caster's DC, packed next to the duration in the skill level.
        /// </summary>
        public int Dc;
        protected bool _dead;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Nonce and Param both take the item level passed with the cast.
            Nonce = itemLevel; Param = itemLevel;
            SpellMath.Unpack(skillLevel, out float secs, out int dc);
            Dc = dc;
            // A packed duration of zero or less keeps the prefab's m_ttl.
            if (secs > 0f) m_ttl = secs;
            // OnLevelSet runs after m_ttl is set, so an override can replace the duration. Its
            // exceptions are logged at Debug level and swallowed.
            try { OnLevelSet(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnLevelSet: {e.Message}"); }
        }
        /// <summary>Whether the effect counts as a buff.</summary>
        public virtual bool IsBuff => false;
        protected virtual void OnLevelSet() { }
        /// <summary>
        /// Runs on Setup, after the cast has set the level.
        /// </summary>
        protected virtual void OnStart() { }
        /// <summary>Runs when the effect stops, for any reason.</summary>
        protected virtual void OnEnd() { }
        public override void Setup(Character character)
        {
            // base.Setup runs first so m_character is set before OnStart.
            base.Setup(character);
            try { OnStart(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnStart: {e.Message}"); }
        }
        public override void Stop()
        {
            // OnEnd runs before base.Stop, while the effect's fields are still intact.
            try { OnEnd(); } catch (Exception e) { TWLog.Debug($"[Spells] {name}.OnEnd: {e.Message}"); }
            base.Stop();
        }
        /// <summary>Ended early through End, or run out.</summary>
        public override bool IsDone() => _dead || base.IsDone();
        /// <summary>
        /// End only sets a flag. IsDone reports it the next time it is asked.
        /// </summary>
        public void End() => _dead = true;
        public override string GetTooltipString() => m_tooltip;
    }

    // ==========================================================================
    // Buffs on the caster.
    // ==========================================================================

    /// <summary>A blessing: scales the damage of every hit the character lands.</summary>
    public class SE_TW_Bless : SE_TW
    {
        public override bool IsBuff => true;
        /// <summary>
        /// Every damage type is scaled by the same factor. A value of 1.1 gives +10%.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) => hitData.m_damage.Modify(SpellCfg.BlessDamage.Value);
    }

    /// <summary>Shield of Faith.</summary>
    public class SE_TW_ShieldOfFaith : SE_TW { public override bool IsBuff => true; }

    /// <summary>Barkskin.</summary>
    public class SE_TW_Barkskin : SE_TW { public override bool IsBuff => true; }

    /// <summary>
    /// Shield (spell): shows a ward bubble while it lasts and records the blow it absorbed.
    /// </summary>
    public class SE_TW_Shield : SE_TW
    {
        public bool ConsumedByBlock;
        /// <summary>Where the blow was, and where it came from.</summary>
        public Vector3 HitPoint;
        public Vector3 HitDir;
        private float _sinceAnnounce;
        public override bool IsBuff => true;

        /// <summary>
        /// This discards the packed duration. An m_ttl of 0 never times out in the base class, so
        /// the ward lasts until End.
        /// </summary>
        protected override void OnLevelSet() { m_ttl = 0f; }

        /// <summary>A blow was absorbed: remember where it was taken and where it came from.</summary>
        public void MarkBlocked(Vector3 point, Vector3 dir) { ConsumedByBlock = true; HitPoint = point; HitDir = dir; }

        protected override void OnStart()
        {
            _sinceAnnounce = 0f;
            ShieldBubble.Announce(m_character);
        }

        /// <summary>Re-announces the bubble while the ward holds.</summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _sinceAnnounce += dt;
            if (ShieldBubbleRules.ShouldReannounce(_sinceAnnounce)) { _sinceAnnounce = 0f; ShieldBubble.Announce(m_character); }
        }

        protected override void OnEnd() { ShieldBubble.Ended(m_character, ConsumedByBlock); }
    }

    /// <summary>Light: a glow on the character for as long as it lasts.</summary>
    public class SE_TW_Light : SE_TW
    {
        public override bool IsBuff => true;
        protected override void OnEnd()
        {
            // The glow is a local emitter: stop it with the effect.
            if (m_character != null) SpellFx.Stop(SpellEngine.LightKey(m_character));
        }
    }

    /// <summary>Shillelagh.</summary>
    public class SE_TW_Shillelagh : SE_TW { public override bool IsBuff => true; }

    /// <summary>
    /// Hellish Rebuke.
    /// </summary>
    public class SE_TW_HellishRebuke : SE_TW { public override bool IsBuff => true; }
    /// <summary>
    /// Mage Armor: sets the armor from the character's minimum while the worn armor allows it,
    /// and shows a shell while it does.
    /// </summary>
    public class SE_TW_MageArmor : SE_TW
    {
        public double ExpiresAt = double.NaN;
        private float _sinceAnnounce;
        private bool _shellShown;
        public override string GetTooltipString()
        {
            var p = m_character as Player;
            return p == null ? m_tooltip : MageArmor.Description(MageArmor.Minimum(p), p.GetBodyArmor(), MageArmor.ArmorAllows(p)) + " " + MageArmor.DurationText();
        }
        public override bool IsBuff => true;
        protected override void OnStart() { _sinceAnnounce = 0f; _shellShown = false; UpdateShell(0f); }
        protected override void OnEnd() { MageArmorShell.Ended(m_character); }
        private void UpdateShell(float dt)
        {
            bool allowed = MageArmor.ArmorAllows(m_character as Player);
            _sinceAnnounce += dt;
            var sh = MageArmorShellRules.NextAction(allowed, _shellShown, _sinceAnnounce);
            if (sh == ShellAction.Hide) MageArmorShell.Hide(m_character);
            else if (sh == ShellAction.Announce) { _sinceAnnounce = 0f; MageArmorShell.Announce(m_character); }
            // Records what was shown this step, for the next NextAction call.
            _shellShown = allowed;
        }
        protected override void OnLevelSet()
        {
            m_ttl = MageArmor.DurationSeconds();
            // The elapsed time restarts at each new cast, since ExpiresAt is recomputed below.
            m_time = 0f;
            // If the world clock cannot be read, ExpiresAt stays NaN and the ordinary timer counts
            // instead.
            ExpiresAt = MageArmor.TryWorldNow(out var now) ? MageArmorRules.ExpiryAt(now, MageArmor.Hours, MageArmor.DayLengthSec) : double.NaN;
        }

        /// <summary>Elapsed time follows the world clock when it can be read, measured against the live m_ttl.</summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // This overwrites the m_time the base update just advanced, so world time wins
            // whenever it is readable.
            if (!double.IsNaN(ExpiresAt) && MageArmor.TryWorldNow(out var now)) m_time = MageArmorRules.Elapsed(m_ttl, now, ExpiresAt);
            UpdateShell(dt);
        }

        public override void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
        {
            var p = m_character as Player;
            // This applies only to the local player whose chest item classifies as Cloth or
            // lighter, and who has the unlock. With a reduction of 0.25 and a base cost of 10, the
            // cost drops by 2.5.
            if (p != null && p == Player.m_localPlayer && ArmorClassifier.Classify(p.m_chestItem) <= ArmorCategory.Robes && SpellUnlocks.Has(CharacterApi.Local, "mage_armor", "nimble"))
                staminaUse -= baseStaminaUse * SpellTuning.Get("MageArmorDodgeReduction");
        }
        public override void ModifyArmorMods(ref float armor)
        {
            var p = m_character as Player;
            if (p != null) armor = MageArmorRules.Armor(armor, MageArmor.Minimum(p), MageArmor.ArmorAllows(p));
        }
    }

    /// <summary>
    /// Haste: faster movement and stamina regen; when it ends, Lethargy follows.
    /// </summary>
    public class SE_TW_Haste : SE_TW
    {
        public override bool IsBuff => true;
        /// <summary>
        /// The bonus is added as a share of base speed: HasteMove 0.3 adds 30%. Stamina regen is
        /// multiplied instead.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * SpellCfg.HasteMove.Value;
        public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= 1f + SpellCfg.HasteStaminaRegen.Value;

        protected override void OnEnd()
        {
            // No Lethargy follows if the character is dead or LethargySeconds is zero or less.
            if (m_character == null || m_character.IsDead() || SpellCfg.LethargySeconds.Value <= 0f) return;
            m_character.GetSEMan().AddStatusEffect(SpellStatus.H_Lethargy, true, 0, SpellMath.Pack(SpellCfg.LethargySeconds.Value));
        }
    }

    public class SE_TW_Lethargy : SE_TW
    {
        /// <summary>
        /// Speed is floored at zero, so a slow above 1 cannot reverse movement.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed -= baseSpeed * SpellCfg.LethargySlow.Value; if (speed < 0f) speed = 0f; }
    }

    /// <summary>
    /// Invisibility: flags the character's ZDO while it lasts.
    /// </summary>
    public class SE_TW_Invisibility : SE_TW
    {
        public const string ZdoKey = "TW_invis";
        public override bool IsBuff => true;
        protected override void OnStart() => SetZdo(1);
        protected override void OnEnd() => SetZdo(0);
        private void SetZdo(int v)
        {
            var nv = m_character?.m_nview;
            // Only the ZDO owner writes the flag; on other clients this does nothing.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(ZdoKey, v);
        }
    }

    public class SE_TW_FaerieFire : SE_TW { }

    /// <summary>Guidance: ends once its uses (Param, at least one) are consumed.</summary>
    public class SE_TW_Guided : SE_TW
    {
        private int _hits = 1;
        /// <summary>
        /// Param 0 or less still gives one use.
        /// </summary>
        protected override void OnLevelSet() { _hits = Math.Max(1, Param); }
        internal void Consume() { if (--_hits <= 0) End(); }
    }
    public class SE_TW_Corroded : SE_TW { }
    public class SE_TW_Mocked : SE_TW { }

    public class SE_TW_HuntersMark : SE_TW { }
    public class SE_TW_Silenced : SE_TW { }
    public class SE_TW_NoHeal : SE_TW { }
    public class SE_TW_Slowed : SE_TW
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Param is a percentage of base speed, clamped to 0..100. Param 40 removes 40% of it;
            // above 100, movement stops.
            speed -= baseSpeed * Mathf.Clamp01(Param / 100f);
            if (speed < 0f) speed = 0f;
        }
    }
}
