using System;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Applies a status to whatever its creature's attack lands on, by kind: roots, drains,
    /// bleeds, paralysis, engulfing or a grapple. Several may sit on one creature.
    /// </summary>
    public sealed class TWHitStatus : MonoBehaviour, ITWHitLanded
    {
        public TWHitKind Kind;

        private Character _character;

        private void Awake() { _character = GetComponent<Character>(); }

        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            // Only the owning client runs the creature's attack, so the status is sent once.
            if (_character == null || target == null || hit == null) return;
            if (_character.IsDead() || !_character.IsOwner() || target.IsDead()) return;
            try { Apply(target); }
            catch (Exception ex) { Safe.Log(nameof(TWHitStatus) + "." + Kind, ex); }
        }

        private void Apply(Character target)
        {
            SEMan seman = target.GetSEMan();
            switch (Kind)
            {
            case TWHitKind.VineRoot:
                // No time reset: a root that is still running is not extended.
                seman.AddStatusEffect(TWStatus.RootedHash, false, 0, Cfg.VineBlightRootSeconds.Value);
                break;
            case TWHitKind.OwlbearRoot:
                seman.AddStatusEffect(TWStatus.RootedHash, true, 0, Cfg.OwlbearRootSeconds.Value);
                break;
            case TWHitKind.MimicRoot:
                seman.AddStatusEffect(TWStatus.RootedHash, true, 0, Cfg.MimicRootSeconds.Value);
                break;
            case TWHitKind.BloodDrain:
                seman.AddStatusEffect(TWStatus.BloodDrainHash, true, 0, Cfg.StirgeBleedSeconds.Value);
                break;
            case TWHitKind.Drain:
                // Max HP is the players' food total, so only players can be drained.
                if (target.IsPlayer()) TWDrain.AddStack(target);
                break;
            case TWHitKind.Paralyze:
                // No roll while a paralysis still runs, so a hit never lengthens it.
                if (!seman.HaveStatusEffect(SwampStatus.ParalyzedHash) && UnityEngine.Random.value < SwampCfg.ParalyzeChance.Value)
                    seman.AddStatusEffect(SwampStatus.ParalyzedHash, true, 0, SwampCfg.ParalyzeSeconds.Value);
                break;
            case TWHitKind.Engulf:
            {
                TWCubeMarker cube = GetComponent<TWCubeMarker>();
                // A cube engulfs players only, and one at a time.
                if (!target.IsPlayer() || cube == null || !cube.Engulf(target)) break;
                seman.AddStatusEffect(SwampStatus.EngulfedHash, true, 0, SwampCfg.EngulfSeconds.Value);
                break;
            }
            case TWHitKind.Grapple:
                seman.AddStatusEffect(SwampStatus.GrappledHash, true, 0, SwampCfg.GrappleSeconds.Value);
                break;
            case TWHitKind.LeechBleed:
                seman.AddStatusEffect(SwampStatus.LeechBleedHash, true, 0, SwampCfg.LeechBleedSeconds.Value);
                break;
            }
        }
    }
}
