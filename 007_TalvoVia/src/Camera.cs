using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>The world camera: the world rectangle centred on <see cref="Position"/> with
/// <see cref="Size"/>, shown in the normalised window area <see cref="Viewport"/>.</summary>
public sealed class Camera
{
    private Vector2f shakeOffset;
    private float shakeAmplitude;
    private float shakeHalfLife;
    private readonly Random shakeRandom = new();

    internal Camera(Vector2f size)
    {
        Size = size;
        Position = size / 2f;
    }

    /// <summary>The centre of the view in world units.</summary>
    public Vector2f Position { get; set; }
    public Vector2f Size { get; set; }
    /// <summary>The window area the world fills, as fractions of the window. Default: the whole window.</summary>
    public FloatRect Viewport { get; set; } = new(0f, 0f, 1f, 1f);

    /// <summary>The visible world rectangle (without shake).</summary>
    public FloatRect WorldView => new(Position.X - Size.X / 2f, Position.Y - Size.Y / 2f, Size.X, Size.Y);

    public void Move(Vector2f offset) => Position += offset;

    /// <summary>Keeps the view inside <paramref name="bounds"/> (centred on an axis the view is larger than).</summary>
    public void ClampToBounds(FloatRect bounds) => Position = CameraMath.ClampCenter(Position, Size, bounds);

    /// <summary>Eases the centre toward <paramref name="target"/> (closing 1 - e^(-response·seconds) of the
    /// gap), never letting it lag more than <paramref name="maxDistance"/> behind.</summary>
    public void FollowSmooth(Vector2f target, float deltaSeconds, float maxDistance, float response)
    {
        Position = RtsCameraMath.SmoothTowards(Position, target, response, deltaSeconds);
        Vector2f lag = Position - target;
        float distance = MathF.Sqrt(lag.X * lag.X + lag.Y * lag.Y);
        if (distance > maxDistance && distance > 0f) Position = target + lag * (maxDistance / distance);
    }

    /// <summary>Starts a shake of <paramref name="worldUnits"/> that halves every
    /// <paramref name="halfLifeSeconds"/>; a stronger running shake is kept.</summary>
    public void Shake(float worldUnits, float halfLifeSeconds)
    {
        if (!float.IsFinite(worldUnits) || worldUnits <= 0f || !float.IsFinite(halfLifeSeconds) || halfLifeSeconds <= 0f) return;
        if (worldUnits < shakeAmplitude) return;
        shakeAmplitude = worldUnits;
        shakeHalfLife = halfLifeSeconds;
    }

    /// <summary>Decays the shake and picks this frame's offset.</summary>
    internal void Update(float deltaSeconds)
    {
        if (shakeAmplitude <= 0f) return;
        shakeAmplitude *= MathF.Pow(0.5f, deltaSeconds / shakeHalfLife);
        // Below a hundredth of a unit the shake is over.
        if (shakeAmplitude < 0.01f)
        {
            shakeAmplitude = 0f;
            shakeOffset = default;
            return;
        }
        float angle = (float)(shakeRandom.NextDouble() * Math.PI * 2);
        shakeOffset = new Vector2f(MathF.Cos(angle), MathF.Sin(angle)) * shakeAmplitude;
    }

    /// <summary>Sets <paramref name="view"/> to this camera, shake included.</summary>
    internal void Apply(View view)
    {
        view.Center = Position + shakeOffset;
        view.Size = Size;
        view.Viewport = Viewport;
    }
}

/// <summary>Camera geometry without SFML state.</summary>
public static class CameraMath
{
    /// <summary>The centre nearest to <paramref name="center"/> that keeps a view of
    /// <paramref name="size"/> inside <paramref name="bounds"/>; on an axis where the view is larger than
    /// the bounds, the bounds' centre.</summary>
    public static Vector2f ClampCenter(Vector2f center, Vector2f size, FloatRect bounds)
        => new(Clamp(center.X, size.X, bounds.Left, bounds.Width), Clamp(center.Y, size.Y, bounds.Top, bounds.Height));

    private static float Clamp(float center, float size, float start, float length)
    {
        if (size >= length) return start + length / 2f;
        return Math.Clamp(center, start + size / 2f, start + length - size / 2f);
    }
}
