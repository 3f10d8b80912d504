using System;

namespace MardiGrasSaver
{
    struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
        public static float Dot(V3 a, V3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
        public float Len { get { return (float)Math.Sqrt(Dot(this, this)); } }
        /// <summary>A zero vector stays zero.</summary>
        public V3 Norm { get { float l = Len; return l > 0 ? this * (1 / l) : this; } }
    }

    /// <summary>Unit quaternion; a * b rotates by b first, then by a.</summary>
    struct Q
    {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0, 0, 0, 1);
        /// <summary>Rotation by angle radians about axis, which need not be unit length.</summary>
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm * (float)Math.Sin(angle / 2);
            return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle / 2));
        }
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        /// <summary>Shortest-arc interpolation from a (t = 0) to b (t = 1).</summary>
        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float ka = 1 - t, kb = t;
            if (d < .9995f)
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin((1 - t) * th) / s); kb = (float)(Math.Sin(t * th) / s);
            }
            Q r = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
        }
    }

    /// <summary>4x4 matrices as column-major float[16], element (row r, column c) at [c * 4 + r].</summary>
    static class M4
    {
        public static float[] Mul(float[] a, float[] b)
        {
            float[] m = new float[16];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    m[c * 4 + r] = a[r] * b[c * 4] + a[4 + r] * b[c * 4 + 1] + a[8 + r] * b[c * 4 + 2] + a[12 + r] * b[c * 4 + 3];
            return m;
        }

        /// <summary>Right-handed view matrix: the eye looks down -Z toward target.</summary>
        public static float[] LookAt(V3 eye, V3 target, V3 up)
        {
            V3 f = (target - eye).Norm, s = V3.Cross(f, up).Norm, u = V3.Cross(s, f);
            return new float[] {
                s.X, u.X, -f.X, 0,
                s.Y, u.Y, -f.Y, 0,
                s.Z, u.Z, -f.Z, 0,
                -V3.Dot(s, eye), -V3.Dot(u, eye), V3.Dot(f, eye), 1 };
        }

        /// <summary>GL projection with a vertical field of view in radians; depth maps to -1..1.</summary>
        public static float[] Perspective(float fovY, float aspect, float near, float far)
        {
            float f = 1 / (float)Math.Tan(fovY / 2);
            return new float[] {
                f / aspect, 0, 0, 0,
                0, f, 0, 0,
                0, 0, (far + near) / (near - far), -1,
                0, 0, 2 * far * near / (near - far), 0 };
        }
    }

    /// <summary>
    /// A closed outline through xy pairs, scaled and set at depth z. At(u) runs once round it as u
    /// goes from 0 to 1 at even speed along its length, and wraps for any other u.
    /// </summary>
    class Curve
    {
        readonly V3[] pts;
        readonly float[] at;    // running length at each point, as a share of the whole

        public Curve(float[] xy, float scale, float z)
        {
            int n = xy.Length / 2;
            pts = new V3[n];
            for (int i = 0; i < n; i++) pts[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale, z);
            at = new float[n + 1];
            for (int i = 0; i < n; i++) at[i + 1] = at[i] + (pts[(i + 1) % n] - pts[i]).Len;
            for (int i = 1; i <= n; i++) at[i] /= at[n];
        }

        /// <summary>Catmull-Rom through the points, so the outline has no corners.</summary>
        public V3 At(float u)
        {
            u -= (float)Math.Floor(u);
            int n = pts.Length, i = 0;
            while (i < n - 1 && at[i + 1] <= u) i++;
            float t = (u - at[i]) / (at[i + 1] - at[i]), t2 = t * t, t3 = t2 * t;
            V3 p0 = pts[(i + n - 1) % n], p1 = pts[i], p2 = pts[(i + 1) % n], p3 = pts[(i + 2) % n];
            return (p1 * 2 + (p2 - p0) * t + (p0 * 2 - p1 * 5 + p2 * 4 - p3) * t2 + (p1 * 3 - p0 - p2 * 3 + p3) * t3) * .5f;
        }
    }
}
