// Stand-in for UnityEngine's Gradient: colour keys and alpha keys over 0..1, blended or stepped.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])_colorKeys.Clone(); }
            set { _colorKeys = Sorted(value, k => k.time); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])_alphaKeys.Clone(); }
            set { _alphaKeys = Sorted(value, k => k.time); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = new Color(1f, 1f, 1f, 1f);
            if (_colorKeys.Length > 0)
            {
                Color lo, hi;
                float t = Locate(_colorKeys.Length, i => _colorKeys[i].time, time, out int i0, out int i1);
                lo = _colorKeys[i0].color;
                hi = _colorKeys[i1].color;
                c = Color.LerpUnclamped(lo, hi, t);
            }
            if (_alphaKeys.Length > 0)
            {
                float t = Locate(_alphaKeys.Length, i => _alphaKeys[i].time, time, out int i0, out int i1);
                c.a = _alphaKeys[i0].alpha + (_alphaKeys[i1].alpha - _alphaKeys[i0].alpha) * t;
            }
            else
            {
                c.a = 1f;
            }
            return c;
        }

        // Finds the keys either side of time and the blend between them. In Fixed mode a key's value holds from the
        // previous key's time up to its own.
        private float Locate(int count, Func<int, float> timeOf, float time, out int i0, out int i1)
        {
            if (time <= timeOf(0))
            {
                i0 = i1 = 0;
                return 0f;
            }
            if (time >= timeOf(count - 1))
            {
                i0 = i1 = count - 1;
                return 0f;
            }
            int k = 1;
            while (timeOf(k) < time) k++;
            if (mode == GradientMode.Fixed)
            {
                i0 = i1 = k;
                return 0f;
            }
            i0 = k - 1;
            i1 = k;
            float span = timeOf(k) - timeOf(k - 1);
            return span > 0f ? (time - timeOf(k - 1)) / span : 1f;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            if (keys == null) return new T[0];
            T[] copy = (T[])keys.Clone();
            Array.Sort(copy, (a, b) => timeOf(a).CompareTo(timeOf(b)));
            return copy;
        }

        public bool Equals(Gradient other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (mode != other.mode || _colorKeys.Length != other._colorKeys.Length || _alphaKeys.Length != other._alphaKeys.Length)
                return false;
            for (int i = 0; i < _colorKeys.Length; i++)
                if (!_colorKeys[i].Equals(other._colorKeys[i])) return false;
            for (int i = 0; i < _alphaKeys.Length; i++)
                if (!_alphaKeys[i].Equals(other._alphaKeys[i])) return false;
            return true;
        }

        public override bool Equals(object o) { return Equals(o as Gradient); }
        public override int GetHashCode() { return _colorKeys.Length ^ (_alphaKeys.Length << 4) ^ (int)mode; }
    }
}
