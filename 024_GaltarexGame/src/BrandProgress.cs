using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>The logo trace: a steady neutral track, filled in Steel up to a given fraction, or, when no
/// fraction is known, a fixed-period comet stroking the same route in Steel.</summary>
internal sealed class BrandProgress
{
    private static readonly Color Track = new(46, 59, 69);
    private static readonly Color Steel = new(110, 150, 184);
    /// <summary>
    /// Two vertices per cross-section, so the strip holds segments + 1 = 97 pairs; Stroke writes
    /// every slot on each call.
    /// </summary>
    private readonly Vertex[] _strip = new Vertex[194]; // 97 cross-sections of the logo route
    private float _seconds;

    internal void Draw(RenderTarget target, float deltaSeconds, FloatRect bounds, float? progress = null)
    {
        // A long frame adds at most 0.1 s, so the comet's phase advances smoothly instead of
        // jumping.
        _seconds += Math.Clamp(deltaSeconds, 0f, 0.1f); // bounded so a stall cannot complete it
        Stroke(target, bounds, 0f, 1f, Track);
        if (progress is { } fraction)
        {
            // NaN or infinity draws no fill; other values are clamped to 0..1, e.g. 1.3 fills the
            // whole route.
            var filled = float.IsFinite(fraction) ? MathF.Max(0f, MathF.Min(1f, fraction)) : 0f;
            if (filled > 0f)
                Stroke(target, bounds, 0f, filled, Steel);
        }
        else
        {
            var cycle = _seconds % 2.4f / 2.4f;
            // The head runs from -0.2 to 1.0 over the 2.4 s cycle, so the 0.2-long comet enters
            // and leaves the route partly hidden; at cycle 0.5 it covers 0.4 to 0.6.
            var start = -0.2f + 1.2f * cycle;
            Stroke(target, bounds, MathF.Max(0f, start), MathF.Min(1f, start + 0.2f), Steel);
        }
    }

    // Ribbon along the logo route, thicker where the route dips lower.
    private void Stroke(RenderTarget target, FloatRect b, float start, float end, Color color)
    {
        const int segments = 96;
        for (var index = 0; index <= segments; ++index)
        {
            var parameter = start + (end - start) * index / segments;
            // The route is sin² of the parameter: y is Top at both ends and reaches Top + Height
            // at the middle, where the ribbon is widest.
            var brow = MathF.Sin(MathF.PI * parameter);
            var x = b.Left + b.Width * parameter;
            var y = b.Top + b.Height * brow * brow;
            // Half-thickness is Width / 150 clamped to 1.5..4 px, scaled from 45% at the ends to
            // 100% at the dip; a 300 px wide box gives 2 px at the middle.
            var half = MathF.Max(1.5f, MathF.Min(4.0f, b.Width / 150f)) * (0.45f + 0.55f * brow);
            _strip[2 * index] = new Vertex(new Vector2f(x, y - half), color);
            _strip[2 * index + 1] = new Vertex(new Vector2f(x, y + half), color);
        }
        // The whole array is drawn each call; a zero-length range collapses all pairs onto one
        // point and shows nothing.
        target.Draw(_strip, PrimitiveType.TriangleStrip);
    }
}
