// Stand-in for UnityEngine's coroutines: Coroutine and the yield instructions (WaitForSeconds,
// WaitForSecondsRealtime and its base CustomYieldInstruction), and the scheduler the frame loop runs them by.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _until = -1.0;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0.0) _until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < _until;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { _until = -1.0; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private enum Wait
        {
            Frame,
            ScaledTime,
            Custom,
            Nested
        }

        private static readonly List<Coroutine> _running = new List<Coroutine>();

        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        private bool _done;
        private Wait _wait;
        private double _until;
        private CustomYieldInstruction _custom;
        private int _yieldFrame;
        private List<Coroutine> _waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal static void Start(Coroutine co)
        {
            _running.Add(co);
            co.Step();
        }

        internal void Stop()
        {
            _done = true;
            _owner._coroutines.Remove(this);
        }

        // Runs the routine to its next yield and records what it waits for.
        private void Step()
        {
            while (!_done)
            {
                bool more;
                try
                {
                    more = _routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (!more)
                {
                    Finish();
                    return;
                }
                _yieldFrame = Time.frameCount;
                object current = _routine.Current;
                switch (current)
                {
                    case null:
                        _wait = Wait.Frame;
                        return;
                    case WaitForSeconds seconds:
                        _wait = Wait.ScaledTime;
                        _until = Time.timeAsDouble + seconds._seconds;
                        return;
                    case CustomYieldInstruction custom:
                        _wait = Wait.Custom;
                        _custom = custom;
                        _ = custom.keepWaiting;   // starts its clock now, as Unity does
                        return;
                    case Coroutine nested:
                        if (nested._done)
                        {
                            _wait = Wait.Frame;
                            return;
                        }
                        WaitFor(nested);
                        return;
                    case IEnumerator inner:
                        var child = new Coroutine(_owner, inner);
                        _owner._coroutines.Add(child);
                        _running.Add(child);
                        child.Step();
                        if (child._done) continue;
                        WaitFor(child);
                        return;
                    // Any other yielded value waits exactly one frame here. Unity gives some yield
                    // instructions their own timing, such as WaitForEndOfFrame, which resumes
                    // later in the same frame.
                    default:
                        _wait = Wait.Frame;
                        return;
                }
            }
        }

        private void WaitFor(Coroutine nested)
        {
            _wait = Wait.Nested;
            if (nested._waiters == null) nested._waiters = new List<Coroutine>();
            nested._waiters.Add(this);
        }

        // A finished routine resumes the ones waiting on it at once.
        private void Finish()
        {
            _done = true;
            _owner._coroutines.Remove(this);
            if (_waiters == null) return;
            List<Coroutine> waiters = _waiters;
            _waiters = null;
            foreach (Coroutine w in waiters)
            {
                if (!w._done && w._wait == Wait.Nested) w.Step();
            }
        }

        private bool Alive => !_done && !_owner._destroyed && _owner._gameObject != null && _owner._gameObject.activeInHierarchy;

        // After Update: the ones waiting a frame (from an earlier frame), for a time, or on a condition.
        internal static void RunAfterUpdate()
        {
            int frame = Time.frameCount;
            double time = Time.timeAsDouble;
            foreach (Coroutine co in _running.ToArray())
            {
                // A routine whose owner's GameObject is inactive is only skipped and stays listed,
                // so it carries on if the object is activated again. In Unity, deactivating the
                // GameObject stops its coroutines for good.
                if (!co.Alive) continue;
                switch (co._wait)
                {
                    case Wait.Frame:
                        if (co._yieldFrame < frame) co.Step();
                        break;
                    case Wait.ScaledTime:
                        if (time >= co._until) co.Step();
                        break;
                    case Wait.Custom:
                        bool keep;
                        try
                        {
                            keep = co._custom.keepWaiting;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            co.Stop();
                            break;
                        }
                        if (!keep) co.Step();
                        break;
                }
            }
        }

        internal static void Clean()
        {
            _running.RemoveAll(co => co._done || co._owner._destroyed);
        }
    }
}
