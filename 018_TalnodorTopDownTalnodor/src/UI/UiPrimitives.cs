/*
 * UiShapes writes a six-point faceted outline into a ConvexShape, and UiText sets a label's raster
 * size and scale and wraps or ellipsizes text by measuring it with a TextLabel.
 */
using Talnodor.TopDown.UI;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

internal static class UiShapes
{
    /// <summary>The faceted panel or cartridge geometry used by the old HUD.</summary>
    public static void Face(ConvexShape shape, FloatRect r, bool ribbon, float maximumCut = 12f)
    {
        // The bevel is the smallest of 22% of the height, one eighth of the width and maximumCut;
        // for a 64x64 rect with a maximum of 6 that is min(14.08, 8, 6) = 6.
        float cut = Math.Min(Math.Min(r.Height * .22f, r.Width / 8f), maximumCut);
        float right = r.Left + r.Width, bottom = r.Top + r.Height;
        shape.SetPoint(0, new Vector2f(r.Left + cut, r.Top));
        shape.SetPoint(1, new Vector2f(right - cut, r.Top));
        // With ribbon set, the side points sit at mid-height, giving pointed ends; otherwise each
        // corner is a plain bevel of size cut.
        shape.SetPoint(2, new Vector2f(right, r.Top + (ribbon ? r.Height * .5f : cut)));
        shape.SetPoint(3, new Vector2f(right - cut, bottom));
        shape.SetPoint(4, new Vector2f(r.Left + cut, bottom));
        shape.SetPoint(5, new Vector2f(r.Left, r.Top + (ribbon ? r.Height * .5f : r.Height - cut)));
    }
}

/// <summary>
/// Keeps high-resolution bitmap text outlines and spacing crisp when
/// the desktop renderer is stretched across its window.
/// </summary>
public static class UiText
{
    public static void Crisp(TextLabel label, uint logicalSize, float uiScale)
    {
        // The glyphs are rasterised at the scaled size and drawn back down to the logical size.
        // For example, 14 at a scale of 1.5 rasterises at 21 px and draws at 14/21, about 0.667;
        // scales below 1 are treated as 1.
        uint raster = Math.Max(1, (uint)MathF.Ceiling(logicalSize * Math.Max(1f, uiScale)));
        float scale = logicalSize / (float)raster;
        label.CharacterSize = raster;
        label.Scale = new Vector2f(scale, scale);
    }

    public static string Wrap(TextLabel measure, string text, float maxWidth)
        => MeasuredText.Wrap(text, maxWidth, value =>
        {
            // Measuring overwrites measure.Value, so the caller must set the final text
            // afterwards, as ActionBar does.
            measure.Value = value;
            return measure.GlobalBounds.Width;
        });

    public static string Ellipsize(TextLabel measure, string text, float maxWidth)
        => MeasuredText.Ellipsize(text, maxWidth, value =>
        {
            measure.Value = value;
            return measure.GlobalBounds.Width;
        });
}
