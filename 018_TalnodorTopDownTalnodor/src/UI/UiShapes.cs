using Talnodor.TopDown.UI;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
///     Applies the framework's resolution-independent polygons to persistent draw objects.
///     Caller supplies the object and updates it in place; no per-frame allocation is hidden here.
/// </summary>
internal static class UiShapes
{
    public static void Face(ConvexShape shape, FloatRect r, bool ribbon, float maximumCut = 12f) =>
        Apply(shape, UiGeometry.CutFace(new UiRect(r.Left, r.Top, r.Width, r.Height), ribbon, maximumCut));

    /// <summary>Round theming's bead, so a whole plate wears pills instead of tabs.</summary>
    public static void Rounded(ConvexShape shape, FloatRect r, float radius) =>
        Apply(shape, UiGeometry.RoundedFace(new UiRect(r.Left, r.Top, r.Width, r.Height), radius));

    /// <summary>
    ///     Dispatches on the skin: every projected SFML surface draws through here, so this is the
    ///     single place a bar, a framed slot or the hotbar stops wearing copper tabs.
    /// </summary>
    public static void Themed(
        ConvexShape shape,
        FloatRect r,
        WidgetTheme theme,
        float radius,
        float maximumCut = 12f)
    {
        // Rounded themes ignore maximumCut and Ribbon, and cut themes ignore radius.
        if (theme.Rounded) Rounded(shape, r, radius);
        else Face(shape, r, theme.Ribbon, maximumCut);
    }

    private static void Apply(ConvexShape shape, System.Numerics.Vector2[] points)
    {
        // The point count is reset only when the outline's length changes, so one shape can switch
        // between rounded and cut outlines across frames.
        if ((int)shape.GetPointCount() != points.Length) shape.SetPointCount((uint)points.Length);
        for (int i = 0; i < points.Length; i++)
            shape.SetPoint((uint)i, new Vector2f(points[i].X, points[i].Y));
    }
}
