using System;
using TalvoVia;
using Talnodor.TopDown.UI;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
///     Presents one logical text size through one whole-number glyph raster at every host scale.
///     Position, allocation and wrapping stay in DPI-independent logical pixels; the visual cap height
///     is preserved without sampling a fractional rasterization.
/// </summary>
public static class UiText
{
    public static void Crisp(TextLabel label, uint logicalSize, float uiScale)
    {
        // The raster rounds up, and scales below 1 count as 1, so glyphs are never rasterized
        // smaller than their logical size. At 14 and 1.5 the raster is 21, presented at 0.667.
        uint raster = Math.Max(1, (uint)MathF.Ceiling(logicalSize * Math.Max(1, uiScale)));
        // Scaling back by this ratio keeps the text at its logical size: an 18 px raster at 0.778
        // still reads as 14.
        float presentation = logicalSize / (float)raster;
        label.CharacterSize = raster;
        label.Scale = new(presentation, presentation);
    }

    /// <summary>
    ///     Wraps on the supplied renderer at its logical size, measuring each candidate line
    ///     with the label itself.
    /// </summary>
    public static string Wrap(TextLabel measure, string text, float maxWidth) =>
        MeasuredText.Wrap(text, maxWidth, value =>
        {
            // Measuring overwrites the label's text, so callers must assign the final value after
            // wrapping or ellipsizing.
            measure.Value = value;
            return measure.GlobalBounds.Width;
        });

    /// <summary>
    ///     Trims with an ellipsis against the physical slot width when the supplied text does not
    ///     fit, so framed controls clip rather than overflow on compact layouts.
    /// </summary>
    public static string Ellipsize(TextLabel measure, string text, float maxWidth) =>
        MeasuredText.Ellipsize(text, maxWidth, value =>
        {
            measure.Value = value;
            return measure.GlobalBounds.Width;
        });
}
