/*
 * Maps a height in metres to a pixel lift and a shadow scale; non-finite or non-positive input
 * means ground level.
 */
using System;

namespace Talnodor.TopDown.Core;

public static class HeightProjection
{
    public const float LiftPerMetre = 0.75f;
    public static float LiftPixels(float heightMetres, float pixelsPerMetre = 32f)
    {
        if (!float.IsFinite(heightMetres) || heightMetres <= 0f || !float.IsFinite(pixelsPerMetre) || pixelsPerMetre <= 0f) return 0;
        return heightMetres * pixelsPerMetre * LiftPerMetre;
    }
    public static float ShadowScale(float heightMetres)
    {
        // At 2 m: 1/(1 + 0.7) ≈ 0.59.
        return float.IsFinite(heightMetres) && heightMetres > 0 ? 1 / (1 + .35f * heightMetres) : 1;
    }
}
