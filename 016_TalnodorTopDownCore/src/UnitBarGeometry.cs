using System;

namespace Talnodor.TopDown.Core;

/// <summary>
/// Pure sizing for presented-unit chrome, kept headless so regressions do not need a renderer.
/// </summary>
public static class UnitBarGeometry
{
    /// <summary>Bar width as a multiple of the unit's radius.</summary>
    public const float DefaultWidthOfRadius = 2.4f;
    /// <summary>
    /// Bar height as a multiple of the radius, before the minimum applies.
    /// </summary>
    public const float DefaultHeightOfRadius = 0.22f;
    public const float DefaultMinimumHeight = 4f;
    /// <summary>
    /// Pixels between the unit's outline and the bar's lower edge.
    /// </summary>
    public const float DefaultGap = 8f;

    /// <summary>
    /// Atlas pixel size and the world length one atlas pixel spans for a label drawn
    /// <paramref name="size"/> interface pixels tall at <paramref name="interfaceScale"/> times the
    /// interface scale. <paramref name="worldPerInterfaceUnit"/> is the world length of one interface
    /// pixel: the caller is the only one that knows how an interface pixel maps to the world. The scale
    /// is clamped so an absurd setting cannot blow a label up; the rasterized height is rounded up so a
    /// fractional scale neither blurs nor drops a pixel.
    /// </summary>
    public static (uint Pixels, float WorldPerPixel) LabelOnScreen(uint size, float interfaceScale,
        float worldPerInterfaceUnit)
    {
        float on = float.IsFinite(interfaceScale) ? Math.Clamp(interfaceScale, 1f, 8f) : 1f;
        float per = float.IsFinite(worldPerInterfaceUnit) && worldPerInterfaceUnit > 0f
            ? worldPerInterfaceUnit : 1f;
        // A zero size is raised to 1 so the division below never meets zero pixels.
        uint baseline = Math.Max(1u, size);
        uint pixels = Math.Max(1u, (uint)MathF.Ceiling(baseline * on));
        // Size 12 at scale 1.5 rasterizes 18 pixels, each 12 * per / 18 world long, so the label
        // keeps its world height.
        return (pixels, baseline * per / pixels);
    }

    /// <summary>
    /// A thin health bar just above a circular unit's authored outline. It is centre-anchored like its
    /// sprite, so its chosen visual radius is exact and never depends on atlas padding.
    /// Because it belongs to the renderer rather than to the authored world, <paramref name="scale"/>
    /// grows it without moving the unit the bar reports on.
    /// </summary>
    public static UnitBarRect Health(float centreX, float centreY, float radiusPixels,
        float widthOfRadius = DefaultWidthOfRadius, float heightOfRadius = DefaultHeightOfRadius,
        float minimumHeight = DefaultMinimumHeight, float gap = DefaultGap, float scale = 1f)
    {
        // Radius 20 gives 4.4 pixels; radius 10 gives 2.2, raised to the 4-pixel minimum.
        float baseline = MathF.Max(minimumHeight, radiusPixels * heightOfRadius);
        float on = float.IsFinite(scale) && scale > 0f ? scale : 1f;
        // At scale 2 and radius 20 the bar is 96 by 8.8.
        float width = radiusPixels * widthOfRadius * on;
        float height = baseline * on;
        // Growing the bar keeps its lower edge, so the gap above the unit holds.
        float top = centreY - radiusPixels - gap - (height - baseline);
        return new(centreX - width * 0.5f, top, width, height);
    }
}

public readonly record struct UnitBarRect(float Left, float Top, float Width, float Height);
