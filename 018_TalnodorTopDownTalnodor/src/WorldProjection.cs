/*
 * Converts between ground metres and screen pixels with one uniform scale and rejects non-finite
 * or non-positive scales. At the default 32 pixels per metre, x = 2.5 m maps to 80 pixels.
 */
using Talnodor.TopDown.Core;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Scales ground x/z metres to screen pixels once at presentation.</summary>
public sealed class WorldProjection
{
    public float PixelsPerMetre { get; }
    public WorldProjection(float pixelsPerMetre = 32)
    {
        if (!float.IsFinite(pixelsPerMetre) || pixelsPerMetre <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixelsPerMetre));
        PixelsPerMetre = pixelsPerMetre;
    }
    public Vector2f ToScreen(float x, float z) => new(x * PixelsPerMetre, z * PixelsPerMetre);
    public (float X, float Z) ToWorld(Vector2f screen) => (screen.X / PixelsPerMetre, screen.Y / PixelsPerMetre);
}
