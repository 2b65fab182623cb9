using System;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Error logging for hooks: the first 25 errors are logged, the rest suppressed.
    /// </summary>
    internal static class Safe
    {
        /// <summary>
        /// Counts every call for the whole process and is never reset.
        /// </summary>
        private static int _errors;

        public static void Log(string where, Exception e)
        {
            _errors++;
            // Call 26 logs one notice; calls after it log nothing.
            if (_errors <= 25) FennoTia.Core.TWLog.Error($"[Bestiary] {where}: {e}");
            else if (_errors == 26) FennoTia.Core.TWLog.Error("[Bestiary] further errors suppressed");
        }
    }

    /// <summary>
    /// The single combat hook point on a cloned creature.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class TWCreature : MonoBehaviour
    {
        private Character _character;
        /// <summary>
        /// Start empty so the stages do nothing, rather than fail, if called before Awake.
        /// </summary>
        private ITWOutgoing[] _outgoing = new ITWOutgoing[0];
        private ITWHitLanded[] _landed = new ITWHitLanded[0];
        private ITWDamageObserver[] _observers = new ITWDamageObserver[0];
        private float _healthBefore;

        internal CreatureDef Def { get; private set; }

        /// <summary>Does anything here want to see the whole flow?</summary>
        internal bool HasObservers => _observers.Length > 0;

        private void Awake()
        {
            _character = GetComponent<Character>();
            Def = Catalog.Find(Utils.GetPrefabName(gameObject));
            // A configured HP above zero replaces the prefab value.
            try
            {
                // A missing def, character or HP entry keeps the prefab health, and so does a
                // value of zero or below. The try lets the lists below be gathered even if this
                // fails.
                if (Def != null && _character != null && Def.HealthCfg != null)
                {
                    float hp = Def.HealthCfg.Value;
                    if (hp > 0f) _character.m_health = hp;
                }
            }
            catch (Exception e) { Safe.Log("TWCreature.Awake", e); }
            // Gathered once; behaviours added after Awake are never called by any stage.
            _outgoing = GetComponents<ITWOutgoing>();
            _landed = GetComponents<ITWHitLanded>();
            _observers = GetComponents<ITWDamageObserver>();
        }

        // ---- The ordered stages. Each observer call is quarantined.

        internal void Incoming(HitData hit)
        {
            for (int i = 0; i < _observers.Length; i++)
            {
                try { _observers[i]?.OnIncoming(hit); }
                catch (Exception e) { Safe.Log("OnIncoming " + _observers[i].GetType().Name, e); }
            }
        }

        internal void BeforeApply(HitData hit)
        {
            // Stored for AfterApply, which hands it to every observer, so it matches only when
            // BeforeApply ran for the same hit. It is 0 without a Character.
            _healthBefore = _character != null ? _character.GetHealth() : 0f;
            for (int i = 0; i < _observers.Length; i++)
            {
                try { _observers[i]?.OnBeforeApply(hit); }
                catch (Exception e) { Safe.Log("OnBeforeApply " + _observers[i].GetType().Name, e); }
            }
        }

        internal void AfterApply(HitData hit)
        {
            for (int i = 0; i < _observers.Length; i++)
            {
                try { _observers[i]?.OnAfterApply(hit, _healthBefore); }
                catch (Exception e) { Safe.Log("OnAfterApply " + _observers[i].GetType().Name, e); }
            }
        }

        /// <summary>Our outgoing rule: the configured damage and push multipliers, then the
        /// creature's own outgoing modifiers.</summary>
        internal void ModifyOutgoing(HitData hit)
        {
            if (hit == null) return;
            if (Def != null && Def.DamageCfg != null)
            {
                float d = Def.DamageCfg.Value;
                // A multiplier of zero or below, or of 1, leaves damage as is; 1.5 scales the
                // damage by 1.5.
                if (d > 0f && !Mathf.Approximately(d, 1f)) hit.m_damage.Modify(d);
                // Sits inside the DamageCfg check, so without that entry PushScale is ignored.
                if (!Mathf.Approximately(Def.PushScale, 1f)) hit.m_pushForce *= Def.PushScale;
            }
            // Runs after the configured multipliers, so these modifiers see the scaled hit.
            // Exceptions here are not caught, unlike the observer stages.
            for (int i = 0; i < _outgoing.Length; i++)
                if (_outgoing[i] != null) _outgoing[i].OnOutgoing(hit);
        }

        /// <summary>
        /// The attack connected: runs every ITWHitLanded behaviour on this creature.
        /// </summary>
        internal void NotifyLanded(Character target, HitData hit)
        {
            for (int i = 0; i < _landed.Length; i++)
                if (_landed[i] != null) _landed[i].OnHitLanded(target, hit);
        }
    }
}
