/*
 * Computes pixel rectangles for each HUD panel and the framed world plate for a window size, then
 * answers hit-test and geometry queries from them. ForView reads seat, tool, visible party count,
 * link status and tray width from a match view and hands them to For. For places status, party,
 * phase and utility along the top, an optional tray on the right, prompts and palette at the
 * bottom, and fits the world plate between them. The other members only read the stored
 * rectangles.
 */
using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>Measured HUD and world-camera regions before viewport or theme material is applied.</summary>
public readonly record struct ResponsiveHudLayout(
    FloatRect Status,
    FloatRect Party,
    FloatRect Phase,
    FloatRect Utility,
    FloatRect Tray,
    FloatRect Palette,
    FloatRect Prompts,
    FloatRect World,
    FloatRect SafeArea)
{
    public const float Edge = 12f;
    public const float Gap = 8f;
    public const float CardWidth = 132f;
    public const float CardHeight = 116f;
    public const float PhaseHeight = 52f;
    public const float UtilityButton = 36f;
    public const float PartyRowHeight = 26f;
    public const int MaximumPartyRows = 4;
    public const float SkillCell = 96f;
    public const float VitalsHeight = 20f;
    public const float StatusLineHeight = 22f;
    internal static ResponsiveHudLayout ForView(Vector2f size, IMatchView view)
    {
        bool master = view.IsMasterSeat;
        var tool = view.ActiveTool;
        int partyRows = PartyRows(view);
        // Only a remote director with a non-empty link status line adds one status line; any other
        // view adds none.
        int statusExtraLines = view is RemoteMatchDirector remote && remote.LinkStatusLine is
        {
            Length: > 0
        } ? 1 : 0;
        float trayWidth = view.IsMasterSeat ? view.MasterTrayWidth : 0f;
        return For(size, master, tool, partyRows, statusExtraLines, trayWidth);
    }

    /// <summary>
    /// Returns seat-aware non-overlapping regions. Master uses a toolbelt beside the compact
    /// utility ribbon and anchors contextual prompts to the left of the palette; player mode remains
    /// bottom-center skills with a framed world below the phase/utility strip.
    /// </summary>
    public static ResponsiveHudLayout For(
        Vector2f size,
        bool master,
        MasterTool tool = MasterTool.Possess,
        int partyRows = 2,
        int statusExtraLines = 0,
        float masterTrayWidth = 0f)
    {
        // Status width is 20% of window width clamped to 280..340, so a 1920-wide window gives
        // 384, clamped to 340.
        float statusWidth = Math.Clamp(size.X * 0.20f, 280f, 340f);
        int identityLines = master ? 5 : 3;
        // Height is the phase height plus 22 per line, with negative extra lines treated as zero:
        // a master seat with no extra line gets 52 + 5 × 22 = 162.
        var status = new FloatRect(Edge, Edge, statusWidth, PhaseHeight + (identityLines + Math.Max(0, statusExtraLines)) * StatusLineHeight);
        // Rows are clamped to 0..4; zero rows yields a zero-height party rectangle that IsOverUi
        // skips.
        int rows = Math.Clamp(partyRows, 0, MaximumPartyRows);
        var party = rows == 0
            ? new FloatRect(Edge, status.Top + status.Height + Gap, statusWidth, 0f)
            : new FloatRect(Edge, status.Top + status.Height + Gap, statusWidth, VitalsHeight + rows * PartyRowHeight);

        float phaseWidth = Math.Clamp(size.X * .26f, 320f, 440f);
        var phase = new FloatRect((size.X - phaseWidth) * .5f, Edge, phaseWidth, PhaseHeight);

        float utilityWidth = 124f;
        var utility = new FloatRect(size.X - Edge - utilityWidth, Edge, utilityWidth, UtilityButton);
        // The tray exists only for a master seat holding a tool other than Possess; otherwise it
        // stays the default zero-size rectangle.
        bool alwaysShowTray = master && tool != MasterTool.Possess;
        float trayWidth = 156f;
        float trayTop = utility.Top + utility.Height + Gap;
        float trayHeight = Math.Max(1f, size.Y - Edge - trayTop);
        var tray = alwaysShowTray
            ? new FloatRect(size.X - Edge - trayWidth, trayTop, trayWidth, trayHeight)
            : default;
        var promptsSlot = new FloatRect(Edge, size.Y - Edge - 64f, statusWidth, 64f);

        FloatRect palette;
        if (master)
        {
            float minLeft = promptsSlot.Left + promptsSlot.Width + Gap;
            float maxRight = alwaysShowTray ? tray.Left - Gap : size.X - Edge;
            // The desired palette width is 58% of the window clamped to 480..940, but never wider
            // than the span between the prompts slot and the tray or right edge.
            float desired = Math.Min(
                Math.Clamp(size.X * .58f, 480f, 940f),
                Math.Max(1f, maxRight - minLeft));
            // Fit to the live tray: between min..desired while idle (keeps the cast line
            // comfortable), shrunk below desired only to fit when the tray is wide.
            float fitted = masterTrayWidth > 0f
                ? Math.Min(desired, masterTrayWidth)
                : desired;
            // The palette is centred when possible, pushed right to clear the prompts or left to
            // stay inside maxRight; when the span is too narrow, minLeft wins. At 1920 wide with
            // no tray, fitted is 940, minLeft 360, and left = 490.
            float left = Math.Clamp(
                (size.X - fitted) * .5f,
                minLeft,
                Math.Max(minLeft, maxRight - fitted));
            palette = new FloatRect(left, size.Y - Edge - 56f, fitted, 56f);
        }
        else
        {
            int count = 5;
            // Five 96-wide cells plus four gaps plus 24 of padding give 536 wide by 148 tall.
            float width = count * SkillCell + (count - 1) * Gap + 24f;
            float height = SkillCell + 52f;
            palette = new FloatRect((size.X - width) * .5f, size.Y - Edge - height, width, height);
        }

        // The world plate is the playable aspect viewport: it is pinned beneath the command
        // privileges and above the skill tray rather than guessed from the window size.
        float worldLeft = status.Left + status.Width + Gap;
        float worldRight = alwaysShowTray ? tray.Left - Gap : size.X - Edge;
        float worldTop = phase.Top + phase.Height + Gap;
        float worldBottom = palette.Top - Gap;
        // Each side is floored at 1 so a cramped window never produces a negative or zero-size
        // world.
        var world = new FloatRect(
            worldLeft,
            worldTop,
            Math.Max(1f, worldRight - worldLeft),
            Math.Max(1f, worldBottom - worldTop));

        // World receives the whole window and SafeArea the fitted plate, which is what Insets
        // measures.
        return new(status, party, phase, utility, tray, palette, promptsSlot,
            new FloatRect(0, 0, size.X, size.Y), world);
    }

    public System.Collections.Generic.IReadOnlyList<PaletteCardHit> PaletteCards(int count, int selected)
    {
        if (count <= 0 || Palette.Width <= 0f)
        {
            return Array.Empty<PaletteCardHit>();
        }

        const float stride = CardHeight + Gap;
        // Adding one Gap offsets the missing gap after the last card; with a 148-high palette,
        // (148 − 24 + 8) / 124 gives one visible card, and a 56-high master palette still gets one
        // through the Max.
        int visible = Math.Max(1, (int)((Palette.Height - Edge * 2f + Gap) / stride));
        // The window of cards is centred on the selection but kept inside 0..count−visible, so
        // with 10 cards, 3 visible and selected 9, first is 7.
        int first = Math.Clamp(selected - visible / 2, 0, Math.Max(0, count - visible));
        int shown = Math.Min(visible, count - first);
        var cards = new System.Collections.Generic.List<PaletteCardHit>(shown);
        for (int i = 0; i < shown; i++)
        {
            float x = Palette.Left + Edge;
            float y = Palette.Top + Edge + i * stride;
            cards.Add(new(first + i, new(x, y, CardWidth, CardHeight)));
        }
        return cards;
    }

    public FloatRect NormalizedWorldViewport(Vector2f size)
        => new(World.Left / size.X, World.Top / size.Y, World.Width / size.X, World.Height / size.Y);

    /// <summary>
    /// Zero-size party and palette rectangles are excluded explicitly; the prompts slot is not
    /// tested.
    /// </summary>
    public bool IsOverUi(Vector2f point)
        => Status.Contains(point.X, point.Y)
            || (Party.Height > 0f && Party.Contains(point.X, point.Y))
            || Phase.Contains(point.X, point.Y)
            || Utility.Contains(point.X, point.Y)
            || Tray.Contains(point.X, point.Y)
            || (Palette.Width > 0f && Palette.Contains(point.X, point.Y));

    /// <summary>
    /// Each value is the distance from a World edge to the matching SafeArea edge, positive when
    /// the plate lies inside.
    /// </summary>
    public (float left, float top, float right, float bottom) Insets
        => (SafeArea.Left - World.Left,
            SafeArea.Top - World.Top,
            World.Left + World.Width - (SafeArea.Left + SafeArea.Width),
            World.Top + World.Height - (SafeArea.Top + SafeArea.Height));

    /// <summary>Visible party rows, including the player.</summary>
    private static int PartyRows(IMatchView view)
    {
        var snapshot = view.Snapshot;
        if (snapshot is null)
        {
            return 0;
        }

        // Counts snapshot players the arena reports as contained with a 6f argument; a null
        // snapshot gives zero rows.
        int rows = 0;
        foreach (var player in snapshot.Players)
        {
            if (view.Arena.Contains(player.X, player.Y, 6f))
            {
                rows++;
            }
        }
        return rows;
    }
}

public readonly record struct PaletteCardHit(int Index, FloatRect Rect);
