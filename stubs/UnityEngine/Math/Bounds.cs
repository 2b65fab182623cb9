// Stand-in for UnityEngine's Bounds: an axis-aligned box kept as centre and extents (half the size).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>, IFormattable
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return _center; }
            set { _center = value; }
        }

        public Vector3 size
        {
            get { return _extents * 2f; }
            set { _extents = value * 0.5f; }
        }

        public Vector3 extents
        {
            get { return _extents; }
            set { _extents = value; }
        }

        public Vector3 min
        {
            get { return _center - _extents; }
            set { SetMinMax(value, max); }
        }

        public Vector3 max
        {
            get { return _center + _extents; }
            set { SetMinMax(min, value); }
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public void Expand(float amount)
        {
            amount *= 0.5f;
            _extents += new Vector3(amount, amount, amount);
        }

        public void Expand(Vector3 amount)
        {
            _extents += amount * 0.5f;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            return Vector3.Min(Vector3.Max(point, min), max);
        }

        public float SqrDistance(Vector3 point)
        {
            return (ClosestPoint(point) - point).sqrMagnitude;
        }

        public bool Intersects(Bounds bounds)
        {
            Vector3 aMin = min, aMax = max, bMin = bounds.min, bMax = bounds.max;
            return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y
                && aMin.z <= bMax.z && aMax.z >= bMin.z;
        }

        public bool IntersectRay(Ray ray)
        {
            float distance;
            return IntersectRay(ray, out distance);
        }

        // Slab test. The distance is where the ray enters the box; a ray starting inside gives a negative distance
        // (the entry point behind the origin).
        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i];
                float t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float t = t1;
                    t1 = t2;
                    t2 = t;
                }
                tMin = Math.Max(tMin, t1);
                tMax = Math.Min(tMax, t2);
            }
            if (tMax < tMin || tMax < 0f)
            {
                distance = 0f;
                return false;
            }
            distance = tMin;
            return true;
        }

        public static bool operator ==(Bounds lhs, Bounds rhs) { return lhs._center == rhs._center && lhs._extents == rhs._extents; }
        public static bool operator !=(Bounds lhs, Bounds rhs) { return !(lhs == rhs); }

        public bool Equals(Bounds other) { return _center.Equals(other._center) && _extents.Equals(other._extents); }
        public override bool Equals(object other) { return other is Bounds b && Equals(b); }
        public override int GetHashCode() { return _center.GetHashCode() ^ (_extents.GetHashCode() << 2); }

        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F2";
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            return "Center: " + _center.ToString(format, formatProvider) + ", Extents: " + _extents.ToString(format, formatProvider);
        }
    }
}
