using System;
using System.Collections.Generic;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// Per-frame driver, and the one thing that waits: a deferred cast or a delayed strike is a time
    /// in the future together with what should happen then, and this runner checks the schedule every frame.
    /// </summary>
    internal sealed class SpellRunner : MonoBehaviour
    {
        /// <summary>
        /// Only one runner may exist: Create returns early once an instance is set, and the object
        /// survives scene loads.
        /// </summary>
        private static SpellRunner _inst;
        private static readonly List<Job> Jobs = new List<Job>();
        private Player _lastPlayer;
        private bool _animBoosted;
        private float _errorLogAt;
        private struct Job
        {
            public float At;
            public Action Fn;
            public Action Cancel;
        }

        internal static void Create()
        {
            if (_inst != null) return;
            var go = new GameObject("TW_SpellRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _inst = go.AddComponent<SpellRunner>();
        }
        internal static void Schedule(float delay, Action fn, Action onCancel = null)
        {
            if (fn == null) return;
            // Negative delays count as zero, so such a job runs on the next frame that has a local
            // player.
            Jobs.Add(new Job { At = Time.time + Mathf.Max(0f, delay), Fn = fn, Cancel = onCancel });
        }

        // Bound once in Awake.
        private Action _stepFx, _stepReset, _stepZones, _stepConcentration, _stepHaste, _stepSummons;
        private static readonly List<Action> Due = new List<Action>();
        private float _dt;
        private void Awake()
        {
            _stepFx = () => SpellFx.Update(_dt);
            _stepReset = SpellEngine.ResetSession;
            _stepZones = () => SpellZones.Update(_dt);
            _stepConcentration = Concentration.Update;
            _stepHaste = () => HasteTick(_lastPlayer);
            _stepSummons = SpellSummons.Tick;
        }
        private void Update()
        {
            float dt = Time.deltaTime;
            _dt = dt;
            // Spell visuals go first, so they keep updating even without a local player.
            Step("fx", _stepFx);
            // Anything scheduled for the last character would otherwise fire on the next one.
            var p = Player.m_localPlayer;
            // This also fires when the player goes from none to one, and from one to none.
            if (p != _lastPlayer)
            {
                _lastPlayer = p;
                // Cancel callbacks run over a copy, so one that schedules a job cannot break the
                // loop. Anything it schedules is dropped by the Clear that follows.
                if (Jobs.Count > 0)
                    foreach (var j in Jobs.ToArray())
                        if (j.Cancel != null) Step("cancel", j.Cancel);
                Jobs.Clear();
                // The flag refers to the previous player's animator, so it is reset rather than
                // carried over.
                _animBoosted = false;
                Step("reset", _stepReset);
            }
            // With no local player, jobs and upkeep steps wait. Any jobs left from before were
            // already cleared above.
            if (p == null) return;

            if (Jobs.Count > 0)
            {
                float now = Time.time;
                Due.Clear();
                // The loop walks backwards so RemoveAt never skips an entry. Insert(0) keeps Due
                // in scheduling order, so jobs due on the same frame run in the order they were
                // added.
                for (int i = Jobs.Count - 1; i >= 0; i--)
                    if (!(Jobs[i].At > now)) { Due.Insert(0, Jobs[i].Fn); Jobs.RemoveAt(i); }
                // Jobs leave the list before they run. A job that throws is not retried, and one
                // that schedules itself again waits at least until the next frame.
                foreach (var fn in Due) Step("job", fn);
            }
            Step("zones", _stepZones);
            Step("concentration", _stepConcentration);
            Step("haste", _stepHaste);
            Step("summons", _stepSummons);
            Step("spell additions", SpellAdditions.Tick);
        }

        /// <summary>Haste's surge, on the animator: while a hasted player attacks, the whole animator runs faster.</summary>
        private void HasteTick(Player p)
        {
            var anim = p.m_animator;
            if (anim == null) return;
            var se = p.GetSEMan();
            bool on = se != null && se.HaveStatusEffect(SpellStatus.H_Haste) && p.InAttack();
            // Speed is written every frame while the surge lasts, and is reset to 1 only once when
            // it ends. With HasteAttack at 0.5, the speed is 1.5.
            if (on) { anim.speed = 1f + SpellCfg.HasteAttack.Value; _animBoosted = true; }
            else if (_animBoosted) { anim.speed = 1f; _animBoosted = false; }
        }
        private void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                // At most one warning per 5 s of real time is logged, across all steps. Other
                // failures in that window are dropped.
                if (Time.realtimeSinceStartup - _errorLogAt > 5f)
                { _errorLogAt = Time.realtimeSinceStartup; TWLog.Warn("[Spells] runner step '" + what + "' failed: " + e.Message); }
            }
        }
    }
}
