/*
 * Draws a horizontal meter. A background rectangle fills the whole rect, then a fill is drawn from
 * the left whose width is the fraction UiLayout.Fraction gives for value over maximum. Both shapes
 * are reused on every call and released in Dispose.
 */
using Talnodor.TopDown.UI;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
/// A pooled rectangular meter: simple, complete, and independent from
/// asset and authorisation decisions.
/// </summary>
public sealed class ResourceBar : IDisposable
{
    private readonly RectangleShape _back = new();
    private readonly RectangleShape _fill = new();

    public void Draw(RenderTarget target, FloatRect rect, float value, float maximum,
        Color background, Color fill)
    {
        // A rect with no width or height draws nothing, not even the background.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        _back.Position = new Vector2f(rect.Left, rect.Top);
        _back.Size = new Vector2f(rect.Width, rect.Height);
        _back.FillColor = background;
        _back.OutlineThickness = 0;
        target.Draw(_back);

        var fraction = UiLayout.Fraction(value, maximum);
        // A zero or negative fraction leaves only the background visible.
        if (fraction <= 0) return;
        _fill.Position = _back.Position;
        _fill.Size = new Vector2f(rect.Width * fraction, rect.Height);
        _fill.FillColor = fill;
        target.Draw(_fill);
    }

    public void Dispose()
    {
        _back.Dispose();
        _fill.Dispose();
    }
}
