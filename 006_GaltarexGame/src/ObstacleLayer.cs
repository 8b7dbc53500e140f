/*
 * Draws every obstacle in the match view as a top-down prop, scaling its footprint from metres to
 * pixels and picking a fill and outline colour pair from its kind. Each prop is drawn as a circle
 * or a box. A box gets an offset shadow, the outlined body, a lighter cap strip along its top edge
 * and, on large props, plank seams. A circle gets a shadow, the body and a lighter highlight. One
 * rectangle and one circle are reconfigured and reused for every draw call.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>
/// Draws an arena's scenery — the blockers a match declares: the
/// obstacle props, casting their shadows on the ground. Reads the view's obstacles
/// and draws at a fixed floor depth.
/// </summary>
public sealed class ObstacleLayer : GameObject
{
    /// <summary>Metres to pixels on the battlefield.</summary>
    private const float PixelsPerMetre = 32f;

    /// <summary>
    /// Drawn under each prop at a (2, 3) pixel offset; alpha 70 lets the ground show through.
    /// </summary>
    private static readonly Color Shadow = new Color(8, 12, 12, 70);

    private readonly IMatchView _view;
    /// <summary>
    /// Shared shapes: Box and Circle set every property they use before each draw, so no earlier
    /// call's settings leak into the next.
    /// </summary>
    private readonly RectangleShape _box = new(new Vector2f(1f, 1f));
    private readonly CircleShape _round = new(1f, 24);

    public ObstacleLayer(IMatchView view) : base("", false)
    {
        _view = view;
        Depth = 900;
    }

    public override void Draw()
    {
        IReadOnlyList<ArenaObstacle> obstacles = _view.Obstacles;
        if (obstacles.Count == 0)
        {
            return;
        }
        foreach (ArenaObstacle obstacle in obstacles)
        {
            float pixelW = obstacle.Width * PixelsPerMetre;
            float pixelD = obstacle.Depth * PixelsPerMetre;
            // The anchor is the prop's centre, with world X mapped to screen x and Z to screen y.
            Vector2f anchor = new(obstacle.X * PixelsPerMetre, obstacle.Z * PixelsPerMetre);
            (Color fill, Color outline) = Material(obstacle.Kind);

            if (IsRound(obstacle))
            {
                // The larger side is the diameter: a 0.6 by 0.5 m prop is 19.2 by 16 px, so the
                // radius is 9.6 px.
                float radius = MathF.Max(pixelW, pixelD) / 2f;
                Circle(anchor + new Vector2f(2f, 3f), radius, Shadow, default, 0f);
                // The outline is 35% of the radius, capped at 2 px; the 9.6 px radius reaches the
                // cap.
                Circle(anchor, radius, fill, outline, MathF.Min(2f, radius * 0.35f));
                // The highlight is 45% of the radius, shifted up-left by 22% of it and lightened
                // by 26.
                Circle(anchor - new Vector2f(radius * 0.22f, radius * 0.22f), radius * 0.45f, Lighten(fill, 26), default, 0f);
            }
            else
            {
                Box(anchor + new Vector2f(2f, 3f), pixelW, pixelD, Shadow, default, 0f);
                // The outline is a fifth of the shorter side, capped at 2 px, so thin props keep a
                // visible fill.
                Box(anchor, pixelW, pixelD, fill, outline, MathF.Min(2f, MathF.Min(pixelW, pixelD) * 0.2f));
                // The top plane's light edge, then the planks on larger props.
                float cap = MathF.Min(4f, pixelD * 0.3f);
                // Centring the cap at pixelD/2 − cap/2 above the anchor puts its top edge on the
                // box's top edge.
                Box(anchor - new Vector2f(0f, pixelD / 2f - cap / 2f), pixelW, cap, Lighten(fill, 30), default, 0f);
                // Seams appear only when both sides are at least 34 px, just over a metre.
                if (MathF.Min(pixelW, pixelD) >= 34f)
                {
                    bool wide = pixelW >= pixelD;
                    float span = wide ? pixelW : pixelD;
                    // There is one plank per 22 px, clamped to 2–12: a 96 px span gives 4 planks.
                    int planks = System.Math.Clamp((int)(span / 22f), 2, 12);
                    Color seam = new(outline.R, outline.G, outline.B, 90);
                    for (int p = 1; p < planks; p++)
                    {
                        // Starting at p = 1 keeps seams off the edges: the 96 px span gets seams
                        // at −24, 0 and 24.
                        float offset = (-span / 2f) + (span * p / planks);
                        if (wide)
                        {
                            // Seams cross the shorter side and are 6 px shorter than it, so they
                            // stop inside the outline.
                            Box(anchor + new Vector2f(offset, 0f), 1.5f, pixelD - 6f, seam, default, 0f);
                        }
                        else
                        {
                            Box(anchor + new Vector2f(0f, offset), pixelW - 6f, 1.5f, seam, default, 0f);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The props drawn as round — by kind (barrels, pottery, braziers,
    /// wells), else by footprint: a small, roughly square block reads as round.
    /// Everything else stays a box.
    /// </summary>
    private static bool IsRound(ArenaObstacle obstacle)
    {
        string kind = obstacle.Kind;
        // Kind matches are substrings, so any kind containing "well" is round.
        if (kind.Contains("barrel", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("pottery", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("brazier", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("well", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        float longer = MathF.Max(obstacle.Width, obstacle.Depth);
        float shorter = MathF.Min(obstacle.Width, obstacle.Depth);
        // For example, 0.6 by 0.5 m is round, because 0.5 exceeds 0.42, while 0.6 by 0.3 m stays a
        // box.
        return longer < 0.8f && shorter > longer * 0.7f;
    }

    /// <summary>The top-down material recipe by prop kind.</summary>
    private static (Color fill, Color outline) Material(string kind)
    {
        // The first match wins, so a kind naming both "brazier" and "rubble" takes the brazier
        // colours.
        if (kind.Contains("brazier", System.StringComparison.OrdinalIgnoreCase))
        {
            return (new Color(168, 104, 58), new Color(74, 44, 28));
        }

        if (kind.Contains("rubble", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("well", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("pottery", System.StringComparison.OrdinalIgnoreCase))
        {
            return (new Color(134, 130, 120), new Color(64, 62, 58));
        }

        if (kind.Contains("stall", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("banner", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("sacks", System.StringComparison.OrdinalIgnoreCase)
            || kind.Contains("hay", System.StringComparison.OrdinalIgnoreCase))
        {
            return (new Color(150, 124, 86), new Color(76, 60, 40));
        }

        return (new Color(122, 94, 64), new Color(58, 42, 28));
    }

    /// <summary>
    /// Each colour channel is raised and clamped at 255 before the byte cast, and alpha is kept.
    /// </summary>
    private static Color Lighten(Color color, int amount) => new(
        (byte)System.Math.Min(255, color.R + amount),
        (byte)System.Math.Min(255, color.G + amount),
        (byte)System.Math.Min(255, color.B + amount),
        color.A);

    private void Box(Vector2f centre, float width, float depth, Color fill, Color outline, float thickness)
    {
        _box.Size = new Vector2f(width, depth);
        _box.Origin = new Vector2f(width / 2f, depth / 2f);
        _box.Position = centre;
        _box.FillColor = fill;
        _box.OutlineColor = outline;
        // A negative thickness draws the outline inward, so the outlined shape keeps its footprint
        // size.
        _box.OutlineThickness = -thickness;
        Engine.Target.Draw(_box);
    }

    private void Circle(Vector2f centre, float radius, Color fill, Color outline, float thickness)
    {
        _round.Radius = radius;
        // A centre origin makes Position the circle's centre, matching how Box places its
        // rectangle.
        _round.Origin = new Vector2f(radius, radius);
        _round.Position = centre;
        _round.FillColor = fill;
        _round.OutlineColor = outline;
        _round.OutlineThickness = -thickness;
        Engine.Target.Draw(_round);
    }
}
