/*
 * Immutable float 3-vector with component-wise arithmetic, dot and cross products, linear
 * interpolation and normalization. Quaternion.Rotate builds on Cross and these operators.
 */
namespace ElvoLin.Core.Math;

/// <summary>
/// Three-component float vector used for bone offsets, positions and directions.
/// </summary>
public readonly struct Vec3
{
    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public Vec3(float x, float y, float z)
    {
        X = x; Y = y; Z = z;
    }

    /// <summary>
    /// Each read of these properties creates a new value.
    /// </summary>
    public static Vec3 Zero => new(0f, 0f, 0f);
    public static Vec3 UnitX => new(1f, 0f, 0f);
    public static Vec3 UnitY => new(0f, 1f, 0f);
    public static Vec3 UnitZ => new(0f, 0f, 1f);

    public float Length() => MathF.Sqrt(LengthSquared());
    public float LengthSquared() => X * X + Y * Y + Z * Z;

    /// <summary>A zero-length vector normalizes to <see cref="Zero"/>.</summary>
    public Vec3 Normalized()
    {
        float length = Length();
        // Lengths at or below 1e-12 return Zero instead of dividing.
        return length > 1e-12f ? this / length : Zero;
    }

    public static float Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed: Cross(UnitX, UnitY) is UnitZ.
    /// </summary>
    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// t is not clamped; t=2 extrapolates past b.
    /// </summary>
    public static Vec3 Lerp(Vec3 a, Vec3 b, float t) => a + (b - a) * t;

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 v) => new(-v.X, -v.Y, -v.Z);
    public static Vec3 operator *(Vec3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
    /// <summary>
    /// Dividing by zero follows float rules and yields infinity or NaN.
    /// </summary>
    public static Vec3 operator /(Vec3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);

}
