/*
 * Draws a 4-pixel health bar centred horizontally on a point. It paints a dark full-width
 * background, then a green fill scaled by health over maxHealth clamped to 0..1, so 30 of 40
 * health fills three quarters.
 */
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>Draws a small panel-owned bar using caller-owned world metadata.</summary>
public sealed class HealthOverlayRenderer : IDisposable
{
    private readonly RectangleShape _bar = new();
    public void Draw(RenderTarget target, Vector2f point, float width, float health, float maxHealth)
    {
        if (!(maxHealth > 0)) return;
        _bar.Position = new Vector2f(point.X - width / 2, point.Y);
        _bar.Size = new Vector2f(width, 4);
        _bar.FillColor = new Color(25, 27, 33);
        target.Draw(_bar);
        _bar.Size = new Vector2f(width * Math.Clamp(health / maxHealth, 0, 1), 4);
        _bar.FillColor = new Color(100, 220, 130);
        target.Draw(_bar);
    }
    public void Dispose() => _bar.Dispose();
}
