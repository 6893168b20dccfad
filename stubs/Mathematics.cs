// Stand-in for the engine's math library (Unity.Mathematics): the vector, quaternion, matrix and
// rigid-transform types and the math functions that the project calls, with their conversions from
// the engine's Vector2 and to and from its Vector3 and Quaternion. Leaves out swizzles, integer and double
// vectors, SIMD and every function nothing calls.
using System;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 zero => default;
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
    }

    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 zero => default;

        public float this[int index]
        {
            // Any index other than 0 or 1 reads or writes z in this stub, whereas
            // Unity.Mathematics throws for an index outside 0 to 2 when collection checks are
            // enabled.
            get => index == 0 ? x : index == 1 ? y : z;
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        /// <summary>
        /// Prints two decimals in bare parentheses, unlike Unity.Mathematics, which prints the form
        /// float3(xf, yf, zf).
        /// </summary>
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w)
        {
        }

        public float3 xyz => new float3(x, y, z);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
    }

    public struct quaternion
    {
        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        /// <summary>
        /// The rotation of a transform matrix, with the scale divided out of its columns.
        /// </summary>
        public quaternion(float4x4 m)
        {
            // The columns are normalized before use here, so a scaled matrix, even a non-uniformly
            // scaled one, still gives its rotation; Unity.Mathematics expects an orthonormal
            // rotation part and does not remove scale itself.
            float3 c0 = math.normalize(m.c0.xyz), c1 = math.normalize(m.c1.xyz), c2 = math.normalize(m.c2.xyz);
            float trace = c0.x + c1.y + c2.z;
            if (trace > 0f)
            {
                float s = math.sqrt(trace + 1f) * 2f;
                value = new float4((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
            }
            else if (c0.x > c1.y && c0.x > c2.z)
            {
                float s = math.sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                value = new float4(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
            }
            else if (c1.y > c2.z)
            {
                float s = math.sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                value = new float4((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
            }
            else
            {
                float s = math.sqrt(1f + c2.z - c0.x - c1.y) * 2f;
                value = new float4((c2.x + c0.z) / s, (c2.y + c1.z) / s, 0.25f * s, (c0.y - c1.x) / s);
            }
        }

        public static quaternion identity => new quaternion(0f, 0f, 0f, 1f);
        public static quaternion RotateX(float angle) => AxisAngle(new float3(1f, 0f, 0f), angle);
        public static quaternion RotateY(float angle) => AxisAngle(new float3(0f, 1f, 0f), angle);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            return new quaternion { value = new float4(axis * math.sin(0.5f * angle), math.cos(0.5f * angle)) };
        }

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
    }

    /// <summary>
    /// A column-major 4x4 matrix, as transforms use it.
    /// </summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public float4x4(quaternion rotation, float3 translation)
        {
            c0 = new float4(math.rotate(rotation, new float3(1f, 0f, 0f)), 0f);
            c1 = new float4(math.rotate(rotation, new float3(0f, 1f, 0f)), 0f);
            c2 = new float4(math.rotate(rotation, new float3(0f, 0f, 1f)), 0f);
            c3 = new float4(translation, 1f);
        }

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float4x4 m = new float4x4(rotation, translation);
            m.c0 = m.c0 * scale.x;
            m.c1 = m.c1 * scale.y;
            m.c2 = m.c2 * scale.z;
            return m;
        }
    }

    public struct RigidTransform
    {
        public quaternion rot;
        public float3 pos;

        public RigidTransform(quaternion rotation, float3 translation)
        {
            rot = rotation;
            pos = translation;
        }

        public RigidTransform(float4x4 transform)
        {
            rot = new quaternion(transform);
            pos = transform.c3.xyz;
        }
    }

    public static class math
    {
        public const float EPSILON = 1.1920929E-7f;
        public const float PI = 3.14159274f;

        public static float abs(float x) => Math.Abs(x);
        public static float max(float a, float b) => Math.Max(a, b);
        public static float min(float a, float b) => Math.Min(a, b);
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float radians(float degrees) => degrees * (PI / 180f);
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static quaternion normalize(quaternion q)
        {
            float4 v = q.value;
            return new quaternion { value = v * (1f / sqrt(v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w)) };
        }

        /// <summary>
        /// Returns only the conjugate, which equals the inverse just for a unit quaternion;
        /// Unity.Mathematics also divides by the squared length, so it inverts any nonzero
        /// quaternion.
        /// </summary>
        public static quaternion inverse(quaternion q) => new quaternion(-q.value.x, -q.value.y, -q.value.z, q.value.w);

        public static quaternion mul(quaternion a, quaternion b)
        {
            float3 av = a.value.xyz, bv = b.value.xyz;
            return new quaternion { value = new float4(a.value.w * bv + b.value.w * av + cross(av, bv), a.value.w * b.value.w - dot(av, bv)) };
        }

        public static float3 rotate(quaternion q, float3 v)
        {
            float3 t = 2f * cross(q.value.xyz, v);
            return v + q.value.w * t + cross(q.value.xyz, t);
        }

        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;

        public static float4x4 mul(float4x4 a, float4x4 b)
        {
            return new float4x4 { c0 = mul(a, b.c0), c1 = mul(a, b.c1), c2 = mul(a, b.c2), c3 = mul(a, b.c3) };
        }

        public static RigidTransform mul(RigidTransform a, RigidTransform b) => new RigidTransform(mul(a.rot, b.rot), transform(a, b.pos));
        public static RigidTransform inverse(RigidTransform t) => new RigidTransform(inverse(t.rot), rotate(inverse(t.rot), -t.pos));
        public static float3 transform(RigidTransform t, float3 p) => t.pos + rotate(t.rot, p);
    }
}
