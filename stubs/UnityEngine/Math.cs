// Stand-in for UnityEngine's value types and math (CoreModule): Vector2, Vector3, Quaternion,
// Mathf, Random, Color, Rect, LayerMask. Rotations hand on to System.Numerics.
using System;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { var m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    /// <summary>
    /// Has no == or != operator. Unity's Vector3 defines both and counts two vectors as equal when
    /// they differ by less than a tiny tolerance.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs) =>
            new Vector3(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var sq = Dot(planeNormal, planeNormal);
            return sq < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sq);
        }

        /// <summary>A critically damped spring toward target, as Unity's SmoothDamp.</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
        {
            smoothTime = Mathf.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, dt = Time.deltaTime;
            float xo = omega * dt;
            float exp = 1f / (1f + xo + 0.48f * xo * xo + 0.235f * xo * xo * xo);
            var change = current - target;
            var temp = (currentVelocity + change * omega) * dt;
            currentVelocity = (currentVelocity - temp * omega) * exp;
            var output = target + (change + temp) * exp;
            if (Dot(target - current, output - target) > 0f) { output = target; currentVelocity = zero; }
            return output;
        }

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        private N.Quaternion _q;
        private Quaternion(N.Quaternion q) { _q = q; }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        /// <summary>Unity's order: Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion AngleAxis(float degrees, Vector3 axis) =>
            new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.ToNumerics()), degrees * Mathf.Deg2Rad));

        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.Normalized));

        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            float yaw = (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            float pitch = -(float)Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
            return Euler(pitch, yaw, 0f);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(N.Quaternion.Dot(a.Normalized, b.Normalized)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            return new Quaternion(N.Quaternion.Slerp(from.Normalized, to.Normalized, Math.Min(1f, maxDegreesDelta / angle)));
        }

        public Vector3 eulerAngles
        {
            get
            {
                var q = Normalized;
                float m02 = 2 * (q.X * q.Z + q.W * q.Y), m12 = 2 * (q.Y * q.Z - q.W * q.X), m22 = 1 - 2 * (q.X * q.X + q.Y * q.Y);
                float m10 = 2 * (q.X * q.Y + q.W * q.Z), m11 = 1 - 2 * (q.X * q.X + q.Z * q.Z);
                float m00 = 1 - 2 * (q.Y * q.Y + q.Z * q.Z), m20 = 2 * (q.X * q.Z - q.W * q.Y);
                float x = (float)Math.Asin(Mathf.Clamp(-m12, -1f, 1f)), y, z;
                if (Math.Cos(x) > 1e-4) { y = (float)Math.Atan2(m02, m22); z = (float)Math.Atan2(m10, m11); }
                else { y = (float)Math.Atan2(-m20, m00); z = 0f; }
                return new Vector3(Wrap(x * Mathf.Rad2Deg), Wrap(y * Mathf.Rad2Deg), Wrap(z * Mathf.Rad2Deg));
            }
        }

        private static float Wrap(float degrees) { degrees %= 360f; return degrees < 0f ? degrees + 360f : degrees; }
        /// <summary>
        /// Every operation here reads the quaternion normalized and treats the all-zero default as
        /// identity. Unity's Quaternion operators use the four numbers as they stand, and its
        /// default is (0,0,0,0) rather than identity.
        /// </summary>
        private N.Quaternion Normalized => _q == default ? N.Quaternion.Identity : N.Quaternion.Normalize(_q);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Normalized * b.Normalized);
        public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
            Vector3.From(N.Vector3.Transform(point.ToNumerics(), rotation.Normalized));
        public override string ToString() => eulerAngles.ToString();
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(params float[] values)
        {
            float m = values.Length > 0 ? values[0] : 0f;
            foreach (var v in values) if (v < m) m = v;
            return m;
        }
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with a fixed 7, so every run draws the same numbers. Unity seeds its generator
        /// differently on each start unless InitState is called.
        /// </summary>
        private static readonly System.Random Source = new System.Random(7);
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble stays below 1, so this never returns maxInclusive itself, which Unity's float
        /// Random.Range can.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Source.NextDouble() * 2 * Math.PI, r = Math.Sqrt(Source.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    }
}
