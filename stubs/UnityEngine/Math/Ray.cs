// Stand-in for UnityEngine's Ray: an origin and a unit direction.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Ray : IFormattable
    {
        private Vector3 _origin;
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            _origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        public Vector3 direction
        {
            get { return _direction; }
            set { _direction = value.normalized; }
        }

        public Vector3 GetPoint(float distance) { return _origin + _direction * distance; }

        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F2";
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            return "Origin: " + _origin.ToString(format, formatProvider) + ", Dir: " + _direction.ToString(format, formatProvider);
        }
    }
}
