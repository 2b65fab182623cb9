// Stand-in for UnityEngine's Matrix4x4: a column-major 4x4 matrix (mRC = row R, column C; translation in m03, m13, m23).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }

        // The single index runs down the columns: index = row + 4 * column.
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero { get { return new Matrix4x4(); } }

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; }
        }

        public bool isIdentity { get { return this == identity; } }

        public Vector4 GetColumn(int index) { return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]); }
        public Vector4 GetRow(int index) { return new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]); }

        public void SetColumn(int index, Vector4 column)
        {
            this[0, index] = column.x; this[1, index] = column.y; this[2, index] = column.z; this[3, index] = column.w;
        }

        public void SetRow(int index, Vector4 row)
        {
            this[index, 0] = row.x; this[index, 1] = row.y; this[index, 2] = row.z; this[index, 3] = row.w;
        }

        public Vector3 GetPosition() { return new Vector3(m03, m13, m23); }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m03 = vector.x; m.m13 = vector.y; m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 vector)
        {
            return new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };
        }

        public static Matrix4x4 Rotate(Quaternion q) { return TRS(Vector3.zero, q, Vector3.one); }

        // Translation * Rotation * Scale: a point is scaled, then rotated, then moved.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 right = q * new Vector3(s.x, 0f, 0f);
            Vector3 up = q * new Vector3(0f, s.y, 0f);
            Vector3 forward = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4(new Vector4(right.x, right.y, right.z, 0f), new Vector4(up.x, up.y, up.z, 0f),
                new Vector4(forward.x, forward.y, forward.z, 0f), new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        public void SetTRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            this = TRS(pos, q, s);
        }

        public Matrix4x4 transpose
        {
            get
            {
                Matrix4x4 t = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++) t[c, r] = this[r, c];
                return t;
            }
        }

        public float determinant
        {
            get
            {
                double[] s, c;
                Minors(out s, out c);
                return (float)(s[0] * c[5] - s[1] * c[4] + s[2] * c[3] + s[3] * c[2] - s[4] * c[1] + s[5] * c[0]);
            }
        }

        // The 2x2 determinants of the top two rows (s) and of the bottom two rows (c).
        private void Minors(out double[] s, out double[] c)
        {
            s = new double[]
            {
                (double)m00 * m11 - (double)m10 * m01, (double)m00 * m12 - (double)m10 * m02,
                (double)m00 * m13 - (double)m10 * m03, (double)m01 * m12 - (double)m11 * m02,
                (double)m01 * m13 - (double)m11 * m03, (double)m02 * m13 - (double)m12 * m03
            };
            c = new double[]
            {
                (double)m20 * m31 - (double)m30 * m21, (double)m20 * m32 - (double)m30 * m22,
                (double)m20 * m33 - (double)m30 * m23, (double)m21 * m32 - (double)m31 * m22,
                (double)m21 * m33 - (double)m31 * m23, (double)m22 * m33 - (double)m32 * m23
            };
        }

        // Inverse by cofactors; a singular matrix gives the zero matrix, as Unity does.
        public Matrix4x4 inverse
        {
            get
            {
                double[] s, c;
                Minors(out s, out c);
                double det = s[0] * c[5] - s[1] * c[4] + s[2] * c[3] + s[3] * c[2] - s[4] * c[1] + s[5] * c[0];
                if (det == 0.0) return zero;
                double k = 1.0 / det;
                Matrix4x4 inv = new Matrix4x4();
                inv.m00 = (float)((m11 * c[5] - m12 * c[4] + m13 * c[3]) * k);
                inv.m01 = (float)((-m01 * c[5] + m02 * c[4] - m03 * c[3]) * k);
                inv.m02 = (float)((m31 * s[5] - m32 * s[4] + m33 * s[3]) * k);
                inv.m03 = (float)((-m21 * s[5] + m22 * s[4] - m23 * s[3]) * k);
                inv.m10 = (float)((-m10 * c[5] + m12 * c[2] - m13 * c[1]) * k);
                inv.m11 = (float)((m00 * c[5] - m02 * c[2] + m03 * c[1]) * k);
                inv.m12 = (float)((-m30 * s[5] + m32 * s[2] - m33 * s[1]) * k);
                inv.m13 = (float)((m20 * s[5] - m22 * s[2] + m23 * s[1]) * k);
                inv.m20 = (float)((m10 * c[4] - m11 * c[2] + m13 * c[0]) * k);
                inv.m21 = (float)((-m00 * c[4] + m01 * c[2] - m03 * c[0]) * k);
                inv.m22 = (float)((m30 * s[4] - m31 * s[2] + m33 * s[0]) * k);
                inv.m23 = (float)((-m20 * s[4] + m21 * s[2] - m23 * s[0]) * k);
                inv.m30 = (float)((-m10 * c[3] + m11 * c[1] - m12 * c[0]) * k);
                inv.m31 = (float)((m00 * c[3] - m01 * c[1] + m02 * c[0]) * k);
                inv.m32 = (float)((-m30 * s[3] + m31 * s[1] - m32 * s[0]) * k);
                inv.m33 = (float)((m20 * s[3] - m21 * s[1] + m22 * s[0]) * k);
                return inv;
            }
        }

        // The scale along each axis, from the lengths of the first three columns (negative x when mirrored).
        public Vector3 lossyScale
        {
            get
            {
                Vector3 c0 = GetColumn(0), c1 = GetColumn(1), c2 = GetColumn(2);
                float sx = c0.magnitude;
                if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0f) sx = -sx;
                return new Vector3(sx, c1.magnitude, c2.magnitude);
            }
        }

        public Quaternion rotation
        {
            get
            {
                Vector3 r = ((Vector3)GetColumn(0)).normalized;
                Vector3 u = ((Vector3)GetColumn(1)).normalized;
                Vector3 f = ((Vector3)GetColumn(2)).normalized;
                if (Vector3.Dot(Vector3.Cross(r, u), f) < 0f) r = -r;
                return Quaternion.FromBasis(r, u, f);
            }
        }

        public bool ValidTRS()
        {
            Vector3 s = lossyScale;
            return !float.IsNaN(m00) && Math.Abs(s.x) > 1e-8f && s.y > 1e-8f && s.z > 1e-8f
                && m30 == 0f && m31 == 0f && m32 == 0f && m33 == 1f;
        }

        public Vector3 MultiplyPoint(Vector3 point)
        {
            Vector3 v = MultiplyPoint3x4(point);
            float w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
            return w == 0f ? v : v / w;
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = lhs[r, 0] * rhs[0, c] + lhs[r, 1] * rhs[1, c] + lhs[r, 2] * rhs[2, c] + lhs[r, 3] * rhs[3, c];
            return m;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
        {
            return new Vector4(
                lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
                lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
                lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
                lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
        }

        public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            return lhs.GetColumn(0) == rhs.GetColumn(0) && lhs.GetColumn(1) == rhs.GetColumn(1)
                && lhs.GetColumn(2) == rhs.GetColumn(2) && lhs.GetColumn(3) == rhs.GetColumn(3);
        }

        public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) { return !(lhs == rhs); }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
                if (!this[i].Equals(other[i])) return false;
            return true;
        }

        public override bool Equals(object other) { return other is Matrix4x4 m && Equals(m); }

        public override int GetHashCode()
        {
            return GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2)
                ^ (GetColumn(3).GetHashCode() >> 1);
        }

        public override string ToString() { return ToString(null, null); }
        public string ToString(string format) { return ToString(format, null); }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture.NumberFormat;
            string s = "";
            for (int r = 0; r < 4; r++)
            {
                s += this[r, 0].ToString(format, formatProvider) + "\t" + this[r, 1].ToString(format, formatProvider) + "\t"
                    + this[r, 2].ToString(format, formatProvider) + "\t" + this[r, 3].ToString(format, formatProvider) + "\n";
            }
            return s;
        }
    }
}
