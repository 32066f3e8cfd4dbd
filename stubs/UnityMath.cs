// Stand-in for the Unity engine's math (UnityEngine: Vector3, Vector2, Quaternion, Matrix4x4, Mathf, Random),
// computed for real, with System.Numerics doing the rotations and matrices.
using System;
using N = System.Numerics;

#pragma warning disable CS0660, CS0661 // == compares as the engine does; no Equals override is needed here

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        /// <summary>
        /// Any index other than 0 or 1 gives z in this stub, whereas Unity's indexer throws
        /// IndexOutOfRangeException. The indexer is also read-only here.
        /// </summary>
        internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        internal N.Vector3 Numerics => new(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            return sqr < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        // As in the engine, vectors closer than 1e-5 count as equal.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        internal Quaternion(N.Quaternion q)
        {
            x = q.X;
            y = q.Y;
            z = q.Z;
            w = q.W;
        }

        internal N.Quaternion Numerics => new(x, y, z, w);

        public static Quaternion identity => new(N.Quaternion.Identity);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.Numerics * b.Numerics);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Numerics, q.Numerics));

        public static Quaternion Inverse(Quaternion q) => new(N.Quaternion.Inverse(q.Numerics));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(N.Quaternion.Slerp(a.Numerics, b.Numerics, Mathf.Clamp01(t)));

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            axis.sqrMagnitude < 1e-12f ? identity : new(N.Quaternion.CreateFromAxisAngle(axis.normalized.Numerics, angle * MathF.PI / 180f));

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            N.Vector3 from = fromDirection.normalized.Numerics, to = toDirection.normalized.Numerics;
            if (from == N.Vector3.Zero || to == N.Vector3.Zero)
                return identity;
            float dot = N.Vector3.Dot(from, to);
            if (dot < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to them.
                N.Vector3 axis = N.Vector3.Cross(N.Vector3.UnitX, from);
                if (axis.LengthSquared() < 1e-6f)
                    axis = N.Vector3.Cross(N.Vector3.UnitY, from);
                return new(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), MathF.PI));
            }
            N.Vector3 cross = N.Vector3.Cross(from, to);
            return new(N.Quaternion.Normalize(new N.Quaternion(cross, 1f + dot)));
        }
    }

    public struct Matrix4x4
    {
        private readonly N.Matrix4x4 m;

        internal Matrix4x4(N.Matrix4x4 m) => this.m = m;

        // A rigid transform: rotation, then translation.
        internal static Matrix4x4 Rigid(Vector3 position, Quaternion rotation) =>
            new(N.Matrix4x4.CreateFromQuaternion(rotation.Numerics) * N.Matrix4x4.CreateTranslation(position.Numerics));

        public Matrix4x4 inverse => N.Matrix4x4.Invert(m, out N.Matrix4x4 inv) ? new(inv) : default;

        public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out N.Quaternion q, out _) ? new(q) : Quaternion.identity;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    public static class Random
    {
        private static readonly System.Random source = new();

        /// <summary>
        /// NextDouble stays below 1, so apart from float rounding the maximum is not returned,
        /// whereas Unity's float Range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)source.NextDouble() * (maxInclusive - minInclusive);
    }
}
