using System;
using System.Collections.Generic;
using SFML.Graphics;
using SFML.System;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// Disjoint regions of the retained Galtarex HUD.
/// </summary>
public readonly record struct ResponsiveHudLayout(
    FloatRect InfoRail, FloatRect PhaseStrip,
    FloatRect PaletteRail, FloatRect World)
{
    public const float PaletteHeight = 148f;
    public const float CardWidth = 132f;
    public const float CardHeight = 116f;

    internal static ResponsiveHudLayout ForView(Vector2f size, IMatchView view) =>
        For(size, view.IsMasterSeat, view.ActiveTool);

    public static ResponsiveHudLayout For(
        Vector2f size, bool master, MasterTool tool)
    {
        var full = For(size, master);
        // Only the master holding Seed loses the palette. The world and the info rail then extend
        // to 12 above the bottom edge.
        if (!master || tool != MasterTool.Seed) return full;

        return full with
        {
            PaletteRail = default,
            World = new FloatRect(
                full.World.Left, full.World.Top,
                full.World.Width,
                Math.Max(1f, size.Y - full.World.Top - 12f)),
            InfoRail = new FloatRect(
                full.InfoRail.Left, full.InfoRail.Top,
                full.InfoRail.Width,
                Math.Max(1f, size.Y - full.InfoRail.Top - 12f))
        };
    }

    public static ResponsiveHudLayout For(Vector2f size, bool master)
    {
        const float top = 76f;
        if (!master)
        {
            // The seeker information rail shrinks on a short window
            // while both rails remain attached to their own edges and
            // the world receives the resulting remainder.
            var info = new FloatRect(
                12, top + 12, 360,
                Math.Min(344, Math.Max(270, size.Y - top - 12 - 230)));
            var phase = new FloatRect(12, 12, size.X - 24, 56);
            var left = info.Left + info.Width + 12;
            return new ResponsiveHudLayout(
                info, phase, default,
                new FloatRect(left, top,
                    Math.Max(1, size.X - left - 12),
                    Math.Max(1, size.Y - top - 12)));
        }

        // At 22% of the width, a 1600-wide window gets a 352 rail.
        float railWidth = Math.Clamp(size.X * 0.22f, 320, 380);
        float panelTop = size.Y - PaletteHeight - 12;
        var infoRail = new FloatRect(12, top + 12, railWidth,
            panelTop - top - 24);
        float x = infoRail.Left + infoRail.Width + 12;
        var palette = new FloatRect(
            x, panelTop, size.X - x - 12, PaletteHeight);
        var world = new FloatRect(
            x, top, size.X - x - 12, Math.Max(1, panelTop - top - 12));
        return new ResponsiveHudLayout(
            infoRail, new FloatRect(x, 12, world.Width, 56),
            palette, world);
    }

    public IReadOnlyList<PaletteCardHit> PaletteCards(
        int count, int selected)
    {
        // The palette rail is zero-sized for the seeker and for the Seed tool, so no cards are
        // returned there.
        if (count <= 0 || PaletteRail.Width <= 0)
            return Array.Empty<PaletteCardHit>();

        // The palette is a horizontal deck. Card width stays
        // constant while the visible cards are centered on the
        // selected piece; larger sets slide rather than
        // compressing each card.
        const float separation = CardWidth + 12;
        // Margins of 12 sit on both ends but the last card has no trailing gap, so 12 is added
        // back. A 1000-wide rail gives 988 / 144 = 6 cards; a narrow rail still shows one card.
        int visible = Math.Max(1,
            (int)((PaletteRail.Width - 24 + 12) / separation));
        // Centers the window on the selection but clamps it so it never runs past the last card.
        // With 10 cards, 6 visible and selection 9, the window starts at 4 rather than 6.
        int first = Math.Clamp(
            selected - visible / 2, 0,
            Math.Max(0, count - visible));
        // When there are fewer cards than slots, the window starts at 0 and only count cards are
        // laid out.
        int amount = Math.Min(visible, count - first);
        var cards = new List<PaletteCardHit>(amount);
        for (int i = 0; i < amount; i++)
        {
            cards.Add(new PaletteCardHit(
                first + i,
                new FloatRect(PaletteRail.Left + 12 + i * separation,
                    PaletteRail.Top + 16, CardWidth, CardHeight)));
        }
        return cards;
    }

    /// <summary>
    /// World rectangle expressed as fractions of the window size.
    /// </summary>
    public FloatRect NormalizedWorldViewport(Vector2f size) =>
        new(World.Left / size.X, World.Top / size.Y,
            World.Width / size.X, World.Height / size.Y);

    /// <summary>
    /// Whether the point lies over a HUD region rather than the world.
    /// </summary>
    public bool IsOverUi(Vector2f point) =>
        InfoRail.Contains(point.X, point.Y) ||
        (point.X < World.Left && point.Y >= InfoRail.Top) ||
        PhaseStrip.Contains(point.X, point.Y) ||
        PaletteRail.Contains(point.X, point.Y);
}

public readonly record struct PaletteCardHit(int Index, FloatRect Rect);

public readonly record struct TrapBurst(TrapView Trap, int Tick);
