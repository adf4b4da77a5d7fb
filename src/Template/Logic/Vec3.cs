using System;

namespace RallaNix.Template.Logic;

/// <summary>
/// Engine-free vector for the logic classes, so they can be checked without Unity.
/// </summary>
public readonly struct Vec3
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vec3 Zero => default;

    public float SqrMagnitude => X * X + Y * Y + Z * Z;
    public float Magnitude => (float)Math.Sqrt(SqrMagnitude);

    /// <summary>Unit length in the same direction; a zero (or near-zero) vector gives Zero.</summary>
    public Vec3 Normalized()
    {
        float m = Magnitude;
        return m > 1e-6f ? new Vec3(X / m, Y / m, Z / m) : Zero;
    }

    /// <summary>The same vector with Y dropped (projected onto the ground plane).</summary>
    public Vec3 Horizontal() => new Vec3(X, 0f, Z);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator *(float s, Vec3 a) => a * s;

    public override string ToString() => $"({X:F2}, {Y:F2}, {Z:F2})";
}
