/*
 * Value transform made of a position, a rotation in radians and a scale. Point maps a local offset
 * to world space by rotating, scaling, then translating, and Vector applies only the rotation and
 * scale.
 */
namespace Talnodor.TopDown.Core;

/// <summary>Adapter-owned source state copied by value when Prepare runs.</summary>
public readonly record struct EffectAnchor
{
    public System.Numerics.Vector2 Position { get; init; }
    public float Rotation { get; init; }
    public float Scale { get; init; } = 1f;

    public EffectAnchor(System.Numerics.Vector2 position, float rotation, float scale = 1f) =>
        (Position, Rotation, Scale) = (position, rotation, scale);

    public System.Numerics.Vector2 Point(System.Numerics.Vector2 local)
    {
        var cos = System.MathF.Cos(Rotation); var sin = System.MathF.Sin(Rotation);
        return Position + new System.Numerics.Vector2((local.X * cos - local.Y * sin) * Scale, (local.X * sin + local.Y * cos) * Scale);
    }

    /// <summary>
    /// Example: Rotation π/2 and Scale 2 map local (1, 0) to the offset (0, 2).
    /// </summary>
    public System.Numerics.Vector2 Vector(System.Numerics.Vector2 local) => Point(local) - Position;
}
