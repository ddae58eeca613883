// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;

namespace UnityEngine;

// Unity's conventions: left-handed, +x right, +y up, +z forward.
public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y) : this(x, y, 0f) { }
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    /// <summary>
    /// Dot and Cross are internal in this stub, while Unity's Vector3.Dot and Vector3.Cross are
    /// public, so code outside this assembly cannot call them here.
    /// </summary>
    internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    internal static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public Vector2 normalized
    {
        get { float m = MathF.Sqrt(x * x + y * y); return m > 1e-5f ? new Vector2(x / m, y / m) : default; }
    }

    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // Unity's order: rotate about Z, then X, then Y.
    public static Quaternion Euler(float x, float y, float z)
    {
        float h = Mathf.Deg2Rad * 0.5f;
        var qx = new Quaternion(MathF.Sin(x * h), 0f, 0f, MathF.Cos(x * h));
        var qy = new Quaternion(0f, MathF.Sin(y * h), 0f, MathF.Cos(y * h));
        var qz = new Quaternion(0f, 0f, MathF.Sin(z * h), MathF.Cos(z * h));
        return qy * qx * qz;
    }

    public Vector3 eulerAngles
    {
        get
        {
            float m12 = 2f * (y * z - w * x);
            float ex, ey, ez;
            if (MathF.Abs(m12) < 0.99999f)
            {
                ex = MathF.Asin(-m12);
                ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
            }
            else
            {
                ex = m12 < 0f ? MathF.PI / 2f : -MathF.PI / 2f;
                ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                ez = 0f;
            }
            return new Vector3(Deg360(ex), Deg360(ey), Deg360(ez));
        }
    }

    static float Deg360(float rad)
    {
        float d = rad * Mathf.Rad2Deg % 360f;
        return d < 0f ? d + 360f : d;
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 a = fromDirection.normalized, b = toDirection.normalized;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            if (axis.magnitude < 1e-4f) axis = Vector3.Cross(Vector3.up, a);
            axis = axis.normalized;
            return new Quaternion(axis.x, axis.y, axis.z, 0f);
        }
        Vector3 c = Vector3.Cross(a, b);
        float m = MathF.Sqrt(c.x * c.x + c.y * c.y + c.z * c.z + (1f + d) * (1f + d));
        return new Quaternion(c.x / m, c.y / m, c.z / m, (1f + d) / m);
    }

    /// <summary>
    /// Inverse is internal here, unlike Unity's public Quaternion.Inverse.
    /// </summary>
    internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;

    public static float Abs(float f) => MathF.Abs(f);
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Round(float f) => MathF.Round(f);
    public static float Floor(float f) => MathF.Floor(f);
    public static float Ceil(float f) => MathF.Ceiling(f);
    /// <summary>
    /// Clamp01 is internal here, whereas Unity's Mathf.Clamp01 is public.
    /// </summary>
    internal static float Clamp01(float t) => t < 0f ? 0f : t > 1f ? 1f : t;

    public static float LerpAngle(float a, float b, float t)
    {
        float delta = (b - a) % 360f;
        if (delta < 0f) delta += 360f;
        if (delta > 180f) delta -= 360f;
        return a + delta * Clamp01(t);
    }
}

public static class Random
{
    static readonly System.Random _rng = new System.Random();

    public static float Range(float minInclusive, float maxInclusive) =>
        minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);

    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive > minInclusive ? _rng.Next(minInclusive, maxExclusive) : minInclusive;

    public static Vector2 insideUnitCircle
    {
        get
        {
            double a = _rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(_rng.NextDouble());
            return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
        }
    }
}

public struct Ray
{
    public Vector3 origin, direction;

    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
}

public struct LayerMask
{
    int _mask;

    public static implicit operator int(LayerMask mask) => mask._mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

    /// <summary>
    /// Only "Default" (0) and "Ignore Raycast" (2) are known here; any other name, even Unity's
    /// built-in "TransparentFX", "Water" or "UI", gives -1, whereas Unity returns their indices 1,
    /// 4 and 5.
    /// </summary>
    public static int NameToLayer(string layerName) =>
        layerName == "Default" ? 0 : layerName == "Ignore Raycast" ? 2 : -1;
}
