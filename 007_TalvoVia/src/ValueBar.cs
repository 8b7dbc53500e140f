using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A bar displaying a 0..1 value: a background track, a live fill, and a lagging
/// loss-ghost that drains slowly after losses to sell damage feedback. Used for
/// in-game stat display (health, ammo, charge).
/// </summary>
public sealed class ValueBar
{
    private readonly RectangleShape back;
    private readonly RectangleShape ghost;
    private readonly RectangleShape front;
    /// <summary>
    /// The size is fixed at construction. The fill and ghost widths are fractions of its width, and
    /// the height never changes.
    /// </summary>
    private readonly Vector2f size;
    private float fill = 1f;
    private float ghostFill = 1f;

    public ValueBar(Vector2f size)
    {
        this.size = size;
        back = new RectangleShape(size) { FillColor = new Color(40, 40, 40) };
        // The translucent ghost sits between the track and the fill, so only the recently lost
        // span shows through.
        ghost = new RectangleShape(size) { FillColor = new Color(200, 40, 40, 90) };
        front = new RectangleShape(size) { FillColor = new Color(200, 40, 40) };
    }

    /// <summary>Loss-ghost drain speed in fill units per second. Default: 0.7.</summary>
    public float GhostDrainPerSecond { get; set; } = 0.7f;

    /// <summary>Fill amount 0..1. Increases snap the ghost so gains are shown immediately.</summary>
    public float Fill
    {
        get => fill;
        set
        {
            fill = BarMath.ClampFill(value);
            // The front width is the fill fraction of the full width; 200 wide at 0.25 gives 50.
            front.Size = new Vector2f(size.X * fill, size.Y);
            if (fill > ghostFill)
            {
                SetGhost(fill);
            }
        }
    }

    /// <summary>
    /// Advances the delayed loss-ghost drain by one fixed-dt frame. Call once per fixed
    /// gameplay tick.
    /// </summary>
    public void Tick(float deltaSeconds)
    {
        // SetGhost keeps the ghost rectangle's width in step with ghostFill.
        SetGhost(BarMath.TickGhost(ghostFill, fill, GhostDrainPerSecond, deltaSeconds));
    }

    private void SetGhost(float value)
    {
        ghostFill = value;
        ghost.Size = new Vector2f(size.X * ghostFill, size.Y);
    }

    public Vector2f Position
    {
        // All three rectangles always share one position, so reading it from the track is enough.
        get => back.Position;
        set
        {
            back.Position = value;
            ghost.Position = value;
            front.Position = value;
        }
    }

    public Color BackColor { get => back.FillColor; set => back.FillColor = value; }
    public Color FillColor { get => front.FillColor; set => front.FillColor = value; }

    /// <summary>Draws the bar into the active game window.</summary>
    public void Draw()
    {
        RenderWindow window = Game.ActiveGame.Window!;
        // The draw order is track, ghost, then fill, so the live fill covers the ghost except over
        // the lost span.
        window.Draw(back);
        window.Draw(ghost);
        window.Draw(front);
    }
}
