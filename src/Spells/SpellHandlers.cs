using System;
using FennoTia.Core;
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// What the spell statuses do to damage, through the damage pipeline. On the target's owner,
    /// before armour: Silenced cancels a silenced attacker's magic; the Shocking Grasp wet bonus;
    /// Corroded, Guided, Faerie Fire and an ambushed sleeper take more; a Mocked attacker deals
    /// less; Shield of Faith and Barkskin take less; the Shield spell halves a blow and absorbs
    /// it from its block budget; Hellish Rebuke burns the attacker. On the attacking caster's
    /// client: Hunter's Mark and Shillelagh add damage. With the total known: the concentration
    /// check. Withered (no-heal) stops healing.
    /// </summary>
    internal static class SpellHandlers
    {
        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            DamagePipeline.AddIncoming(20, "tw.spell.silenced", Silenced);
            DamagePipeline.AddIncoming(60, "tw.spell.wet_grasp", WetGrasp);
            DamagePipeline.AddIncoming(200, "tw.spell.vulnerable", Vulnerable);
            DamagePipeline.AddIncoming(210, "tw.spell.mocked", Mocked);
            DamagePipeline.AddIncoming(300, "tw.spell.wards", Wards);
            DamagePipeline.AddIncoming(450, "tw.spell.shield", ShieldBlock);
            DamagePipeline.AddIncoming(460, "tw.spell.rebuke", Rebuke);
            DamagePipeline.AddOutgoing(120, "tw.spell.hunters_mark", HuntersMark);
            DamagePipeline.AddOutgoing(125, "tw.spell.shillelagh", Shillelagh);
            DamagePipeline.AddFinal(495, "tw.spell.concentration", ConcentrationCheck);
            TWLog.Info("[Spells] damage handlers registered");
        }

        // ---- incoming -------------------------------------------------------

        /// <summary>A silenced attacker's spell or magic attack (a spell skill, or damage with no
        /// physical part) does nothing.</summary>
        private static void Silenced(Character target, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (attacker == null || !SpellStatus.Has(attacker, SpellStatus.H_Silenced)) return;
            bool spellSkill = hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic
                              || hit.m_skill == Faith.Skill;
            float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce
                             + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
            if (!spellSkill && physical > 0f) return;
            DamagePipeline.Scale(hit, 0f);
            hit.m_statusEffectHash = 0;
        }

        /// <summary>Shocking Grasp with the wet_bonus unlock marks its hit; it hurts more in the wet.</summary>
        private static void WetGrasp(Character target, HitData hit)
        {
            if (hit.m_itemLevel != SpellAdditions.WetGraspMarker) return;
            // The marker has done its job; it is no item level.
            hit.m_itemLevel = 0;
            bool wet = EnvMan.IsWet() || SpellStatus.Has(target, WetHash);
            DamagePipeline.Scale(hit, SpellAdditions.WetMultiplier(true, wet, SpellTuning.Get("GraspWetBonus")));
        }

        private static readonly int WetHash = "Wet".GetStableHashCode();

        /// <summary>Statuses that make the target take more: Corroded (physical damage), Guided
        /// (the next hits, using them up), Faerie Fire, and an ambushed sleeper.</summary>
        private static void Vulnerable(Character target, HitData hit)
        {
            if (hit.GetTotalDamage() <= 0f) return;
            if (SpellStatus.Has(target, SpellStatus.H_Corroded))
            {
                float k = 1f + SpellCfg.AcidCorrodeBonus.Value;
                hit.m_damage.m_blunt *= k;
                hit.m_damage.m_slash *= k;
                hit.m_damage.m_pierce *= k;
            }
            if (SpellStatus.Get(target, SpellStatus.H_Guided) is SE_TW_Guided guided && !guided.IsDone())
            {
                DamagePipeline.Scale(hit, 1f + SpellCfg.GuidingBoltBonus.Value);
                guided.Consume();
            }
            if (SpellStatus.Has(target, SpellStatus.H_FaerieFire)) DamagePipeline.Scale(hit, SpellCfg.FaerieFireIncoming.Value);
            // Sleep cast with the ambush unlock carries Param 1: the blow that wakes hits harder.
            SE_TW asleep = SpellStatus.Get(target, SpellStatus.H_Asleep);
            if (asleep != null && !asleep.IsDone() && asleep.Param == 1) DamagePipeline.Scale(hit, SpellTuning.Get("SleepAmbushMultiplier"));
        }

        /// <summary>A mocked attacker deals less.</summary>
        private static void Mocked(Character target, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (attacker != null && SpellStatus.Has(attacker, SpellStatus.H_Mocked))
                DamagePipeline.Scale(hit, SpellCfg.MockeryDamageMult.Value);
        }

        /// <summary>Shield of Faith and Barkskin: the target takes less.</summary>
        private static void Wards(Character target, HitData hit)
        {
            if (SpellStatus.Has(target, SpellStatus.H_ShieldOfFaith)) DamagePipeline.Scale(hit, SpellCfg.ShieldOfFaithIncoming.Value);
            if (SpellStatus.Has(target, SpellStatus.H_Barkskin)) DamagePipeline.Scale(hit, SpellCfg.BarkskinIncoming.Value);
        }

        /// <summary>
        /// The Shield spell: a blow is halved (ShieldIncomingMult), then its block budget (Param)
        /// absorbs what it can. Each block flashes the bubble; the blow that uses the budget up is
        /// recorded and ends the ward with a pop. With the stagger unlock the attacker staggers.
        /// </summary>
        private static void ShieldBlock(Character target, HitData hit)
        {
            if (!(SpellStatus.Get(target, SpellStatus.H_Shield) is SE_TW_Shield shield) || shield.IsDone()) return;
            if (hit.GetTotalDamage() <= 0f) return;
            DamagePipeline.Scale(hit, SpellCfg.ShieldIncoming.Value);
            float total = hit.GetTotalDamage();
            float left = SpellAdditions.Residual(total, shield.Param);
            shield.Param = Mathf.Max(0, shield.Param - Mathf.CeilToInt(total - left));
            if (total > 0f) DamagePipeline.Scale(hit, left / total);
            ShieldBubble.PlayHit(target, hit);
            Character attacker = hit.GetAttacker();
            if (attacker != null && target == Player.m_localPlayer && SpellUnlocks.Has(CharacterApi.Local, "shield", "stagger"))
                attacker.Stagger(attacker.transform.position - target.transform.position);
            if (shield.Param > 0) return;
            shield.MarkBlocked(hit.m_point, hit.m_dir);
            shield.End();
        }

        /// <summary>Hellish Rebuke: the first creature to hurt the caster takes the spell's fire
        /// (its save as the spell allows), and the rebuke is spent.</summary>
        private static void Rebuke(Character target, HitData hit)
        {
            CastCtx c = SpellRuntime.Rebuke;
            if (c == null || c.P != target || hit.GetTotalDamage() <= 0f) return;
            SE_TW held = SpellStatus.Get(target, SpellStatus.H_Rebuke);
            if (held == null || held.IsDone()) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == target || attacker.IsDead()) return;
            held.End();
            SpellRuntime.Rebuke = null;
            SpellFx.OneShot(c.S.Vfx, attacker.GetCenterPoint());
            SpellCasts.Hurt(c, attacker, SpellMath.Damage(c, 0f), attacker.transform.position - target.transform.position);
        }

        // ---- outgoing -------------------------------------------------------

        /// <summary>Hunter's Mark: the caster's hits on the marked creature carry the mark's damage.</summary>
        private static void HuntersMark(Player attacker, Character target, HitData hit)
        {
            CastCtx c = SpellRuntime.MarkCtx;
            if (c == null || c.P != attacker || target == null || Time.time >= SpellRuntime.MarkUntil) return;
            if (target.GetZDOID() != SpellRuntime.MarkTarget || hit.GetTotalDamage() <= 0f) return;
            SpellMath.SetDamage(ref hit.m_damage, c.S.DamageType, SpellMath.Damage(c, 0f), ref hit.m_pushForce);
        }

        /// <summary>Shillelagh: a club hit carries the spell's value, from the caster's MAG and
        /// skill; with the stagger unlock it staggers harder.</summary>
        private static void Shillelagh(Player attacker, Character target, HitData hit)
        {
            if (hit.m_skill != Skills.SkillType.Clubs || hit.GetTotalDamage() <= 0f) return;
            if (!SpellStatus.Has(attacker, SpellStatus.H_Shillelagh)) return;
            SpellDef s = SpellEngine.Get("shillelagh");
            CharacterRecord r = CharacterApi.Local;
            if (s == null || r == null) return;
            float extra = SpellMath.ValueFor(s, r, r.Level, attacker.GetSkillLevel(SpellEngine.SkillTypeOf(s)), 0f, true, true);
            SpellMath.SetDamage(ref hit.m_damage, s.DamageType, extra, ref hit.m_pushForce);
            if (SpellUnlocks.Has(r, s.Id, "stagger")) hit.m_staggerMultiplier *= SpellTuning.Get("ShillelaghStaggerMultiplier");
        }

        // ---- final ----------------------------------------------------------

        /// <summary>The concentrating caster was hurt: Concentration rolls the check.</summary>
        private static void ConcentrationCheck(Character target, HitData hit, ref float total)
        {
            CastCtx c = Concentration.Ctx;
            if (c != null && target != null && target == c.P) Concentration.Damaged(total);
        }
    }

    /// <summary>Withered (the no-heal status): healing does not land.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
    internal static class Patch_NoHeal
    {
        private static bool Prefix(Character __instance) => !SpellStatus.Has(__instance, SpellStatus.H_NoHeal);
    }

    /// <summary>
    /// The spell RPCs join the network when the game starts its session (where the game registers
    /// its own routed RPCs): networked spell visuals, their end and dispel, Hunter's Mark jumps,
    /// placed lights and Revivify offers. Without this they would only ever play locally.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Patch_Game_Start_SpellRpcs
    {
        private static void Postfix()
        {
            if (ZRoutedRpc.instance == null) return;
            try { SpellFx.Register(); }
            catch (Exception e) { TWLog.Error("[Spells] visual RPC registration failed: " + e); }
            try { SpellAdditions.RegisterRpc(); }
            catch (Exception e) { TWLog.Error("[Spells] addition RPC registration failed: " + e); }
            TWLog.Info("[Spells] RPCs registered");
        }
    }

    /// <summary>The session is over: visuals play locally again until the next one registers.</summary>
    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class Patch_Game_OnDestroy_SpellRpcs
    {
        private static void Postfix() => SpellFx.Unregistered();
    }
}
