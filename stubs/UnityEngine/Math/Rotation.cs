// Stand-in for Unity's Quaternion and Matrix4x4, written from the plugin's calls: not the engine.
using System;
namespace UnityEngine
{
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        static Quaternion Axis(double deg, int i)
        {
            double h = deg * Math.PI / 360, s = Math.Sin(h);
            return new(i == 0 ? (float)s : 0, i == 1 ? (float)s : 0, i == 2 ? (float)s : 0, (float)Math.Cos(h));
        }
        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {
                double X = x, Y = y, Z = z, W = w, n = X * X + Y * Y + Z * Z + W * W;
                if (n < 1e-20) return Vector3.zero;
                double s = 2 / n, m12 = s * (Y * Z - W * X), ax, ay, az;
                if (Math.Abs(m12) < 0.999999)
                {
                    ax = Math.Asin(-m12);
                    ay = Math.Atan2(s * (X * Z + W * Y), 1 - s * (X * X + Y * Y));
                    az = Math.Atan2(s * (X * Y + W * Z), 1 - s * (X * X + Z * Z));
                }
                else
                {
                    ax = m12 < 0 ? Math.PI / 2 : -Math.PI / 2;
                    ay = Math.Atan2(-s * (X * Z - W * Y), 1 - s * (Y * Y + Z * Z));
                    az = 0;
                }
                static float D(double r) { var d = r * 180 / Math.PI % 360; var f = (float)(d < 0 ? d + 360 : d + 0); return f >= 360 ? 0 : f; }
                return new(D(ax), D(ay), D(az));
            }
        }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            if (axis.sqrMagnitude == 0) return identity;
            var a = axis.normalized; double h = angle * Math.PI / 360; var s = (float)Math.Sin(h);
            return new(a.x * s, a.y * s, a.z * s, (float)Math.Cos(h));
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward vector gives identity here with no message. Unity also returns
            // identity but logs that the look rotation viewing vector is zero.
            if (forward.sqrMagnitude < 1e-12f) return identity;
            var f = forward.normalized; var r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
            r = r.normalized;
            return FromAxes(r, Vector3.Cross(f, r), f);
        }
        // Rotation whose matrix has columns r, u, f.
        static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            double t = r.x + u.y + f.z, s;
            if (t > 0) { s = Math.Sqrt(t + 1) * 2; return N(u.z - f.y, f.x - r.z, r.y - u.x, s * s / 4, s); }
            if (r.x > u.y && r.x > f.z) { s = Math.Sqrt(1 + r.x - u.y - f.z) * 2; return N(s * s / 4, u.x + r.y, f.x + r.z, u.z - f.y, s); }
            if (u.y > f.z) { s = Math.Sqrt(1 + u.y - r.x - f.z) * 2; return N(u.x + r.y, s * s / 4, f.y + u.z, f.x - r.z, s); }
            s = Math.Sqrt(1 + f.z - r.x - u.y) * 2; return N(f.x + r.z, f.y + u.z, s * s / 4, r.y - u.x, s);
            static Quaternion N(double a, double b, double c, double d, double s) => new Quaternion((float)(a / s), (float)(b / s), (float)(c / s), (float)(d / s)).normalized;
        }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized; var b = to.normalized; var d = Vector3.Dot(a, b);
            if (a.sqrMagnitude == 0 || b.sqrMagnitude == 0) return identity;
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180, axis);
            }
            var c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1 + d).normalized;
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public Quaternion normalized
        {
            get { var m = (float)Math.Sqrt(Dot(this, this)); return m < Mathf.Epsilon ? identity : new(x / m, y / m, z / m, w / m); }
        }
        static Quaternion Nlerp(Quaternion a, Quaternion b, float t)
        {
            var k = Dot(a, b) < 0 ? -t : t; var u = 1 - t;
            return new Quaternion(a.x * u + b.x * k, a.y * u + b.y * k, a.z * u + b.z * k, a.w * u + b.w * k).normalized;
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double d = Dot(a, b), sb = 1;
            if (d < 0) { d = -d; sb = -1; }
            if (d > 0.9995) return Nlerp(a, b, t);
            double th = Math.Acos(d), sn = Math.Sin(th), ka = Math.Sin((1 - t) * th) / sn, kb = sb * Math.Sin(t * th) / sn;
            return new Quaternion((float)(a.x * ka + b.x * kb), (float)(a.y * ka + b.y * kb), (float)(a.z * ka + b.z * kb), (float)(a.w * ka + b.w * kb)).normalized;
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2, y2 = q.y * 2, z2 = q.z * 2, xx = q.x * x2, yy = q.y * y2, zz = q.z * z2, xy = q.x * y2, xz = q.x * z2,
                yz = q.y * z2, wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new((1 - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1 - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1 - (xx + yy)) * v.z);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 zero => default;
        // Element (row, column), column-major like the engine.
        public float this[int row, int col]
        {
            get => this[row + col * 4];
            set => this[row + col * 4] = value;
        }
        public float this[int i]
        {
            get => i switch { 0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33, _ => throw new IndexOutOfRangeException() };
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }
        public Vector4 GetColumn(int c) => new(this[0, c], this[1, c], this[2, c], this[3, c]);
        public void SetColumn(int c, Vector4 v) { this[0, c] = v.x; this[1, c] = v.y; this[2, c] = v.z; this[3, c] = v.w; }
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            var m = identity;
            m.SetColumn(0, (Vector4)(q * new Vector3(s.x, 0, 0)));
            m.SetColumn(1, (Vector4)(q * new Vector3(0, s.y, 0)));
            m.SetColumn(2, (Vector4)(q * new Vector3(0, 0, s.z)));
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1));
            return m;
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        // Gauss-Jordan elimination in double precision; a singular matrix gives zero, as in the engine.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                    if (Math.Abs(a[p, c]) < 1e-30) return zero;
                    for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                    var d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int i = 0; i < 4; i++)
                        if (i != c) { var f = a[i, c]; for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j]; }
                }
                var r = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = (float)a[i, j + 4];
                return r;
            }
        }
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
        {
            for (int c = 0; c < 4; c++) if (a.GetColumn(c) != b.GetColumn(c)) return false;
            return true;
        }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);
        public override bool Equals(object o) { if (o is not Matrix4x4 m) return false; for (int i = 0; i < 16; i++) if (!this[i].Equals(m[i])) return false; return true; }
        /// <summary>
        /// The hash is built from the sixteen elements in this stub, while Unity combines the
        /// hashes of the four columns. Values differ from the engine's, but matrices that are
        /// Equals still hash alike.
        /// </summary>
        public override int GetHashCode() { var h = 0; for (int i = 0; i < 16; i++) h = h * 31 + this[i].GetHashCode(); return h; }
    }
}
