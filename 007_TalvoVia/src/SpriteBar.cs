using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A bar drawn from actual sprite art: the full art underneath plus the visible fill region
/// cropped on top, so a bar can be a real HUD graphic instead of a flat colored rectangle.
/// Fill is cropped horizontally from the left edge.
/// </summary>
public sealed class SpriteBar
{
    private readonly SpriteRegion fill;
    private readonly SpriteRegion ghost;
    private readonly IntRect fullRect;
    private float fillValue = 1f;
    private float ghostValue = 1f;

    public SpriteBar(SpriteAsset fillArt)
    {
        fill = new SpriteRegion(fillArt);
        // The ghost is the same art at 35% opacity. Tint below applies only to the fill, not the
        // ghost.
        ghost = new SpriteRegion(fillArt) { Opacity = 0.35f };
        // The uncropped rectangle is captured once. Every crop derives from it, so repeated draws
        // never compound the cropping.
        fullRect = fill.SourceRect;
    }

    /// <summary>Loss-ghost drain speed in fill units per second. Default: 0.7.</summary>
    public float GhostDrainPerSecond { get; set; } = 0.7f;

    /// <summary>Fill amount 0..1.</summary>
    public float Fill
    {
        get => fillValue;
        set
        {
            fillValue = BarMath.ClampFill(value);
            // A gain lifts the ghost immediately so nothing lags behind it. A loss leaves the
            // ghost above the fill, to drain in Tick.
            if (fillValue > ghostValue)
            {
                ghostValue = fillValue;
            }
        }
    }

    public Vector2f Position { get; set; }
    public Color Tint { get => fill.Tint; set => fill.Tint = value; }

    /// <summary>
    /// Advances the delayed loss-ghost drain by one fixed-dt frame. Call once per fixed
    /// gameplay tick.
    /// </summary>
    public void Tick(float deltaSeconds)
    {
        ghostValue = BarMath.TickGhost(ghostValue, fillValue, GhostDrainPerSecond, deltaSeconds);
    }

    public void Draw()
    {
        // Ghost first so the live fill renders on top of it.
        ghost.Position = Position;
        // The ghost is cropped to its own value, so only the lost portion shows beyond the live
        // fill.
        ghost.SourceRect = BarMath.CroppedRect(fullRect, ghostValue);
        ghost.Draw();

        fill.Position = Position;
        fill.SourceRect = BarMath.CroppedRect(fullRect, fillValue);
        fill.Draw();
    }
}
