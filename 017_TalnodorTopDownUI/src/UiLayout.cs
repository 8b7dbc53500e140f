/*
 * Computes where UI elements go on screen using UiRect. Fraction turns a value into a fill ratio
 * between 0 and 1. Tooltip keeps a box inside the viewport with an 8-unit margin. TryPlace tries a
 * few fixed offsets above an anchor and returns the first that fits the viewport and overlaps no
 * protected region. Every method is static and keeps no state.
 */
using System.Numerics;

namespace Talnodor.TopDown.UI;

public static class UiLayout
{
    /// <summary>
    /// Non-finite input or a maximum of zero or less gives 0 instead of dividing. For example, 150
    /// out of 100 clamps to 1.
    /// </summary>
    public static float Fraction(float value, float maximum) =>
        !float.IsFinite(value) || !float.IsFinite(maximum) || maximum <= 0 ? 0 : Math.Clamp(value / maximum, 0, 1);

    public static UiRect Tooltip(UiRect anchor, Vector2 measured, Vector2 viewport)
    {
        // The size is capped at the viewport minus both 8-unit margins and kept at 1 or more, so
        // the clamps below always get a valid range.
        float width = Math.Clamp(measured.X, 1, Math.Max(1, viewport.X - 16));
        float height = Math.Clamp(measured.Y, 1, Math.Max(1, viewport.Y - 16));
        float y = anchor.Bottom + 8;
        // Flip above the anchor when the tooltip would cross the bottom margin. For example, with
        // a viewport height of 600, an anchor bottom of 560 and a height of 100, y starts at 568;
        // 668 is more than 592, so y becomes anchor.Y minus 108.
        if (y + height > viewport.Y - 8) { y = anchor.Y - height - 8; }
        return new UiRect(
            Math.Clamp(anchor.X, 8, Math.Max(8, viewport.X - width - 8)),
            Math.Clamp(y, 8, Math.Max(8, viewport.Y - height - 8)),
            width,
            height);
    }

    public static bool TryPlace(
        Vector2 anchor,
        Vector2 size,
        UiRect viewport,
        IReadOnlyList<UiRect> protectedRegions,
        out UiRect result)
    {
        // Offsets are tried in order: centred, 32 up, 32 left, then 32 right. The base spot sits
        // 12 units above the anchor.
        Vector2[] candidates =
        [
            Vector2.Zero,
            new(0, -32),
            new(-32, 0),
            new(32, 0),
        ];
        foreach (Vector2 delta in candidates)
        {
            UiRect rect = new(
                anchor.X - size.X / 2 + delta.X,
                anchor.Y - size.Y - 12 + delta.Y,
                size.X,
                size.Y);
            if (!(rect.X < viewport.X) &&
                !(rect.Y < viewport.Y) &&
                !(rect.Right > viewport.Right) &&
                !(rect.Bottom > viewport.Bottom) &&
                protectedRegions.All(region => !rect.Intersects(region)))
            {
                result = rect;
                return true;
            }
        }
        // When no candidate fits, result is an empty default rectangle.
        result = default;
        return false;
    }
}
