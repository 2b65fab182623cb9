// Stand-in for UnityEngine's Random: one shared System.Random, reseeded by InitState.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _rng = new System.Random();

        /// <summary>
        /// The same seed gives System.Random's sequence here, not the sequence of Unity's own
        /// generator, so seeded values from this stub do not match Unity's.
        /// </summary>
        public static void InitState(int seed)
        {
            _rng = new System.Random(seed);
        }

        // A float in 0..1, both ends included.
        public static float value { get { return _rng.Next(0, (1 << 24) + 1) / (float)(1 << 24); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // The upper bound is excluded; equal bounds give that bound; a reversed pair gives (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return _rng.Next(minInclusive, maxExclusive);
            if (minInclusive == maxExclusive) return minInclusive;
            return minInclusive - _rng.Next(0, minInclusive - maxExclusive);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = insideUnitSphere;
                    float sqr = p.sqrMagnitude;
                    if (sqr > 1e-4f) return p / (float)Math.Sqrt(sqr);
                }
            }
        }

        // A uniformly distributed rotation (from three uniform numbers).
        public static Quaternion rotation
        {
            get
            {
                double u1 = _rng.NextDouble(), u2 = _rng.NextDouble() * Math.PI * 2.0, u3 = _rng.NextDouble() * Math.PI * 2.0;
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)),
                    (float)(b * Math.Cos(u3)));
            }
        }

        public static Quaternion rotationUniform { get { return rotation; } }
    }
}
