using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>An attachment point on an entity or weapon: where the effect
/// originates. Plain data, Core knows no entities.</summary>
public readonly record struct EffectAnchor(Vector2 Position, float Rotation = 0, float Scale = 1)
{
    /// <summary>A point carried with the anchor, scaled and rotated with it.</summary>
    public Vector2 Point(Vector2 local) => Position + Vector(local);

    /// <summary>A direction rotated and scaled with the anchor, unmoved by it.</summary>
    public Vector2 Vector(Vector2 local)
    {
        float cos = MathF.Cos(Rotation);
        float sin = MathF.Sin(Rotation);
        // Rotates by Rotation radians, with positive values turning X toward Y. Rotation π/2 maps
        // (1, 0) to (0, Scale).
        return new Vector2(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos) * Scale;
    }
}
