// Stand-in-only frame loop (the host example drives it): Step(dt) runs one frame as the Unity player does:
// advance Time, Start for new behaviours, FixedUpdate in fixed steps each followed by Physics.Simulate,
// Update, coroutines, LateUpdate, then the pending destroys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> _updaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _fixedUpdaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _lateUpdaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static long _nextSeq;
        private static bool _dirty;
        private static bool _inStep;

        // Runs frames of dt seconds (the last one shorter) until the given seconds have passed.
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            double left = seconds;
            while (left > 1e-6)
            {
                float step = (float)Math.Min(dt, left);
                Step(step);
                left -= step;
            }
        }

        // One frame of dt seconds of unscaled time.
        public static void Step(float dt)
        {
            if (_inStep) throw new InvalidOperationException("EngineLoop.Step called from inside a frame.");
            _inStep = true;
            try
            {
                Time.BeginFrame(dt);
                RunStarts();
                // Unity limits a frame's deltaTime by Time.maximumDeltaTime; this stub has no such
                // cap, so every due fixed step runs: one Step(1f) with timeScale 1 and
                // fixedDeltaTime 0.02 runs 50 FixedUpdate and Physics.Simulate rounds before
                // Update.
                while (Time.fixedDeltaTime > 0f && Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-7)
                {
                    Time._fixedTime += Time.fixedDeltaTime;
                    Time._inFixedStep = true;
                    try
                    {
                        RunStarts();
                        RunMessage(_fixedUpdaters, b => b._fixedUpdate);
                        try
                        {
                            Physics.Simulate(Time.fixedDeltaTime);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                    finally
                    {
                        Time._inFixedStep = false;
                    }
                }
                RunStarts();
                RunMessage(_updaters, b => b._update);
                Coroutine.RunAfterUpdate();
                RunMessage(_lateUpdaters, b => b._lateUpdate);
                Object.ProcessPendingDestroys();
                Clean();
            }
            finally
            {
                _inStep = false;
            }
        }

        // ---- registry (called by GameObject and ObjectCloner)

        internal static void Register(MonoBehaviour mb)
        {
            if (mb._seq != 0) return;
            mb._seq = ++_nextSeq;
            MessageSet messages = mb.Messages;
            mb._update = MessageSet.Bind(mb, messages.Update);
            mb._fixedUpdate = MessageSet.Bind(mb, messages.FixedUpdate);
            mb._lateUpdate = MessageSet.Bind(mb, messages.LateUpdate);
            if (mb._update != null) Insert(_updaters, mb);
            if (mb._fixedUpdate != null) Insert(_fixedUpdaters, mb);
            if (mb._lateUpdate != null) Insert(_lateUpdaters, mb);
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            _pendingStart.Add(mb);
        }

        internal static void MarkDirty()
        {
            _dirty = true;
        }

        // [DefaultExecutionOrder] first, then the order of creation.
        private static int Compare(MonoBehaviour a, MonoBehaviour b)
        {
            // Order here comes only from the [DefaultExecutionOrder] attribute, while Unity also
            // applies the order set in the project's Script Execution Order settings; ties fall to
            // creation order (_seq), where Unity promises no order among scripts of equal
            // priority.
            int byOrder = a.Messages.Order.CompareTo(b.Messages.Order);
            return byOrder != 0 ? byOrder : a._seq.CompareTo(b._seq);
        }

        internal static void SortByOrder(List<MonoBehaviour> list)
        {
            list.Sort(Compare);
        }

        private static void Insert(List<MonoBehaviour> list, MonoBehaviour mb)
        {
            int lo = 0, hi = list.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (Compare(list[mid], mb) <= 0) lo = mid + 1;
                else hi = mid;
            }
            list.Insert(lo, mb);
        }

        private static void RunStarts()
        {
            while (_pendingStart.Count > 0)
            {
                var batch = new List<MonoBehaviour>(_pendingStart);
                _pendingStart.Clear();
                SortByOrder(batch);
                foreach (MonoBehaviour mb in batch)
                {
                    mb._startQueued = false;
                    // A behaviour disabled meanwhile is queued again when it is next enabled.
                    if (mb._destroyed || mb._started || !mb._enableCalled) continue;
                    mb.DoStart();
                }
            }
        }

        private static void RunMessage(List<MonoBehaviour> list, Func<MonoBehaviour, Action> message)
        {
            foreach (MonoBehaviour mb in list.ToArray())
            {
                if (mb._destroyed || !mb._started || !mb._enableCalled) continue;
                try
                {
                    message(mb)();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Clean()
        {
            Coroutine.Clean();
            if (!_dirty) return;
            _dirty = false;
            _updaters.RemoveAll(mb => mb._destroyed);
            _fixedUpdaters.RemoveAll(mb => mb._destroyed);
            _lateUpdaters.RemoveAll(mb => mb._destroyed);
        }
    }
}
