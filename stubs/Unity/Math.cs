// Stand-in for Unity's math types (UnityEngine.Vector3, Quaternion, Random): only the members that the mod,
// its example and its tests call. Axes as in the engine: left-handed, Y up, Z forward.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1E-05f ? this / length : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>
        /// Turns <paramref name="current"/> toward <paramref name="target"/> by at most maxRadiansDelta, and
        /// moves its length toward the target's by at most maxMagnitudeDelta.
        /// </summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float currentLength = current.magnitude;
            float length = currentLength + Math.Clamp(target.magnitude - currentLength, -maxMagnitudeDelta, maxMagnitudeDelta);
            Vector3 from = current.normalized;
            Vector3 to = target.normalized;
            float cosine = Math.Clamp(Dot(from, to), -1f, 1f);
            if (Math.Acos(cosine) <= maxRadiansDelta)
            {
                return to * length;
            }

            Vector3 side = (to - from * cosine).normalized;
            return (from * (float)Math.Cos(maxRadiansDelta) + side * (float)Math.Sin(maxRadiansDelta)) * length;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    /// <summary>
    /// A unit rotation quaternion. Euler(x, y, z) rotates about Z by z, then about X by x, then about Y by y.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z) =>
            AxisAngle(y, Vector3.up) * AxisAngle(x, new Vector3(1f, 0f, 0f)) * AxisAngle(z, Vector3.forward);

        private static Quaternion AxisAngle(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            float sine = (float)Math.Sin(half);
            return new Quaternion(axis.x * sine, axis.y * sine, axis.z * sine, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>
        /// Forward along <paramref name="forward"/>, with Y up (no roll).
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 direction = forward.normalized;
            if (direction.magnitude < 0.5f)
            {
                return identity;
            }

            return Euler(-Degrees(Math.Asin(Math.Clamp(direction.y, -1f, 1f))), Degrees(Math.Atan2(direction.x, direction.z)), 0f);
        }

        public void SetLookRotation(Vector3 view)
        {
            this = LookRotation(view);
        }

        /// <summary>
        /// The (x, y, z) of Euler that gives this rotation, each in [0, 360).
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 forward = this * Vector3.forward;
                Vector3 right = this * new Vector3(1f, 0f, 0f);
                Vector3 up = this * Vector3.up;
                float pitch = -Degrees(Math.Asin(Math.Clamp(forward.y, -1f, 1f)));
                if (Math.Abs(forward.y) > 0.99999f)
                {
                    // Looking straight up or down: yaw and roll turn about the same axis, so roll is 0.
                    return new Vector3(Wrap(pitch), Wrap(Degrees(Math.Atan2(-right.z, right.x))), 0f);
                }

                return new Vector3(Wrap(pitch), Wrap(Degrees(Math.Atan2(forward.x, forward.z))),
                    Wrap(Degrees(Math.Atan2(right.y, up.y))));
            }
        }

        private static float Degrees(double radians) => (float)(radians * 180.0 / Math.PI);

        private static float Wrap(float degrees) => (degrees % 360f + 360f) % 360f;

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(axis, v) * 2f;
            return v + t * q.w + Cross(axis, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, so this stub gives values from minInclusive up to but never
        /// exactly maxInclusive, unlike Unity's float Range, which can return either end. With (0,
        /// 10) it can give 9.999… but never 10.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)Generator.NextDouble() * (maxInclusive - minInclusive);
    }
}
