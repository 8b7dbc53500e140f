using System.Numerics;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Screen placement of a flying arrow: the simulated projectile point carries the shaft 85% of the
/// way from its nock, and a release painted by the bow is joined to the flight when it sits close.
/// </summary>
public static class ArrowFlight
{
    /// <summary>A painted release further than this from the simulated one is a snap, not a shot.</summary>
    public const float JoinMetres = .6f;
    /// <summary>Ticks over which a joined release eases into the simulated flight.</summary>
    public const float EaseTicks = 6f;

    /// <summary>Nock of a shaft whose simulated point is <paramref name="position"/>, flying along <paramref name="axis"/>.</summary>
    public static Vector2 Nock(Vector2 position, Vector2 axis, float length, float pixelsPerMetre) =>
        position - axis * length * .85f;

    /// <summary>Screen lift of an arrow flying at <paramref name="height"/>, measured from the height it left the bow at.</summary>
    public static float LiftPixels(float height, float releaseHeight, float pixelsPerMetre) =>
        HeightProjection.LiftPixels(height - (float.IsFinite(releaseHeight) ? releaseHeight : 0f), pixelsPerMetre);

    /// <summary>
    /// The offset from the simulated nock at release to the painted nock, or null when they are
    /// further apart than <see cref="JoinMetres"/>. <paramref name="launch"/> records which.
    /// </summary>
    public static Vector2? Join(Vector2 paintedNock, Vector2 releaseScreen, Vector2 releaseAxis, float length,
        float pixelsPerMetre, ref ArrowLaunch launch)
    {
        var offset = paintedNock - Nock(releaseScreen, releaseAxis, length, pixelsPerMetre);
        if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || offset.Length() > JoinMetres * pixelsPerMetre)
        {
            launch = ArrowLaunch.TooFar;
            return null;
        }
        launch = ArrowLaunch.Joined;
        return offset;
    }

    /// <summary>The simulated nock moved by the joined offset, which fades out over <see cref="EaseTicks"/>.</summary>
    public static Vector2 Eased(Vector2 simulatedNock, Vector2 offset, float ticksSinceRelease)
    {
        float remaining = float.IsFinite(ticksSinceRelease) ? Math.Clamp(1f - ticksSinceRelease / EaseTicks, 0f, 1f) : 0f;
        return simulatedNock + offset * remaining;
    }
}
