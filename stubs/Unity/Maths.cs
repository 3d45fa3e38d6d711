// Stand-in for the Unity engine's maths types (vectors, quaternions, colours, rects, bounds, Mathf,
// Random): plain managed structs with the usual left-handed Unity conventions.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new(0f, 0f);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    }

    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude is var m && m > 1e-5f ? this / m : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var sq = Dot(planeNormal, planeNormal);
            return sq < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sq);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Applies z, then x, then y (degrees), as Unity does.
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            var h = degrees * (MathF.PI / 360f);
            var s = MathF.Sin(h);
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Rotation whose forward is `forward` and whose up is `upwards` made orthogonal to it.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f.magnitude == 0f)
                return identity;
            var r = Vector3.Cross(upwards, f);
            if (r.magnitude < 1e-6f)
                r = MathF.Abs(f.y) < 0.999f ? Vector3.Cross(Vector3.up, f) : Vector3.Cross(f, Vector3.forward);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            var trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                var s = MathF.Sqrt(trace + 1f) * 2f;
                return new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                var s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                var s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            var t = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            var n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n == 0f ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);

        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        private Vector3 centre, half;

        public Bounds(Vector3 center, Vector3 size) { centre = center; half = size * 0.5f; }

        public Vector3 center => centre;
        public Vector3 size => half * 2f;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);

        // Gradient noise on a unit grid with a fixed permutation: smooth, deterministic, in [0, 1].
        public static float PerlinNoise(float x, float y)
        {
            float fx = MathF.Floor(x), fy = MathF.Floor(y);
            int xi = (int)fx & 255, yi = (int)fy & 255;
            float dx = x - fx, dy = y - fy;
            float u = Fade(dx), v = Fade(dy);
            var a = Lerp(Grad(Perm[Perm[xi] + yi], dx, dy), Grad(Perm[Perm[xi + 1] + yi], dx - 1f, dy), u);
            var b = Lerp(Grad(Perm[Perm[xi] + yi + 1], dx, dy - 1f), Grad(Perm[Perm[xi + 1] + yi + 1], dx - 1f, dy - 1f), u);
            var n = 0.5f + 0.5f * Lerp(a, b, v);
            return n < 0f ? 0f : n > 1f ? 1f : n;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Grad(int h, float x, float y) => (h & 7) switch
        {
            0 => x + y, 1 => -x + y, 2 => x - y, 3 => -x - y,
            4 => x, 5 => -x, 6 => y, _ => -y,
        };

        private static readonly int[] Perm = MakePerm();

        private static int[] MakePerm()
        {
            var p = new int[512];
            for (var i = 0; i < 256; i++)
                p[i] = i;
            var s = 12345u;
            for (var i = 255; i > 0; i--)
            {
                s = s * 1664525u + 1013904223u;
                var j = (int)((s >> 8) % (uint)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (var i = 0; i < 256; i++)
                p[256 + i] = p[i];
            return p;
        }
    }

    // Unity's xorshift128 generator.
    public static class Random
    {
        public struct State
        {
            private uint s0, s1, s2, s3;

            internal State(uint s0, uint s1, uint s2, uint s3) { this.s0 = s0; this.s1 = s1; this.s2 = s2; this.s3 = s3; }

            internal uint Next()
            {
                var t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        private static State current = Seeded(unchecked((int)DateTime.Now.Ticks));

        public static State state { get => current; set => current = value; }

        public static void InitState(int seed) => current = Seeded(seed);

        public static float value => (current.Next() & 0x7FFFFF) / 8388607f;

        private static State Seeded(int seed)
        {
            unchecked
            {
                var s0 = (uint)seed;
                var s1 = s0 * 1812433253u + 1u;
                var s2 = s1 * 1812433253u + 1u;
                return new State(s0, s1, s2, s2 * 1812433253u + 1u);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }
}
