// Stand-in for UnityEngine's AnimationCurve: keys sorted by time, evaluated by cubic Hermite segments.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) this.keys = keys;
        }

        public AnimationCurve()
        {
        }

        // Reading gives a copy; writing replaces all keys (sorted by time).
        public Keyframe[] keys
        {
            get { return _keys.ToArray(); }
            set
            {
                _keys.Clear();
                if (value != null) _keys.AddRange(value);
                _keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length { get { return _keys.Count; } }

        public Keyframe this[int index] { get { return _keys[index]; } }

        public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }

        // A key at a time that already has one is refused (-1), as in Unity.
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }

        public int MoveKey(int index, Keyframe key)
        {
            // If another key already sits at key.time, AddKey refuses it, so the removed key is
            // lost and -1 comes back; Unity instead keeps the key at its old time in that case.
            _keys.RemoveAt(index);
            return AddKey(key);
        }

        public void RemoveKey(int index)
        {
            _keys.RemoveAt(index);
        }

        // Before the first key and after the last the curve holds the end values.
        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[n - 1].time) return _keys[n - 1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1];
            Keyframe k1 = _keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            // An infinite tangent makes a step: the value holds until the next key.
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (other._keys.Count != _keys.Count) return false;
            for (int i = 0; i < _keys.Count; i++)
                if (!_keys[i].Equals(other._keys[i])) return false;
            return true;
        }

        public override bool Equals(object o) { return Equals(o as AnimationCurve); }

        public override int GetHashCode()
        {
            int h = 17;
            foreach (Keyframe k in _keys) h = h * 31 + k.GetHashCode();
            return h;
        }
    }
}
