/*
 * Centers a window of the desired size in the viewport and splits it into header, body and footer
 * rectangles that share one padding inset.
 */
using System;
using System.Numerics;

namespace Talnodor.TopDown.UI;

public readonly record struct UiWindowLayout(UiRect Bounds, UiRect Header, UiRect Body, UiRect Footer)
{
    public static UiWindowLayout Centered(Vector2 viewport, Vector2 desired, float footerHeight = 44f)
    {
        // The clamp keeps a 12-unit margin on each side, and a viewport 25 wide or narrower gives
        // width 1.
        float width = Math.Clamp(desired.X, 1f, Math.Max(1f, viewport.X - 24f));
        float height = Math.Clamp(desired.Y, 1f, Math.Max(1f, viewport.Y - 24f));
        float x = Math.Max(0f, (viewport.X - width) / 2f);
        float y = Math.Max(0f, (viewport.Y - height) / 2f);
        // Padding is at most 24 and at most a quarter of the smaller side, so an 80x200 window
        // gets 20.
        float padding = Math.Min(24f, Math.Min(width, height) / 4f);
        float innerWidth = Math.Max(0f, width - padding * 2f);
        float headerHeight = Math.Min(44f, Math.Max(0f, height - padding * 2f));
        // The footer gets only the height left after padding and header, so it can shrink to zero.
        float actualFooterHeight = Math.Clamp(footerHeight, 0f, Math.Max(0f, height - padding * 2f - headerHeight));
        float footerY = y + height - padding - actualFooterHeight;
        // The body fills the space between header and footer, less an 8-unit gap, and is floored
        // at zero.
        return new(
            new(x, y, width, height),
            new(x + padding, y + padding, innerWidth, headerHeight),
            new(x + padding, y + padding + headerHeight, innerWidth, Math.Max(0f, footerY - y - padding - headerHeight - 8f)),
            new(x + padding, footerY, innerWidth, actualFooterHeight));
    }
}
