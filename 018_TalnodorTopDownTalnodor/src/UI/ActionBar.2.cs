/*
 * Draws a row of action slots into the game window. Each Draw lays out the given slot states with
 * ActionSlotLayout, then paints every cell: a faceted surface, an optional icon through the
 * DrawIcon delegate, a cooldown shade, the key binding, a wrapped name, and a cooldown or charge
 * count. The cells from the latest Draw are kept so that Pick can hit-test a pointer against what
 * was last drawn. On the first Draw the bar subscribes to the game's Closed and RoomChanged
 * events, and either event disposes it; after disposal Draw returns at once.
 */
using Talnodor.TopDown.UI;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
/// Renders the engine-independent action-slot layout.  All asset
/// resolution remains outside this class; the caller supplies the
/// label, optional cooldown fraction and an icon-drawing delegate.
/// </summary>
public sealed class ActionBar : IDisposable
{
    private readonly WidgetTheme _theme;
    /// <summary>
    /// Reused for every cell's cooldown shade; its position, size and colour are set again before
    /// each use.
    /// </summary>
    private RectangleShape _shape;
    private ConvexShape _surface;
    private readonly TextLabel _name;
    private readonly TextLabel _binding;
    private readonly TextLabel _readout;
    /// <summary>
    /// Result of the latest Draw and the list Pick searches; empty until the first Draw.
    /// </summary>
    private IReadOnlyList<ActionSlotCell> _cells;
    /// <summary>
    /// Set on the first Draw and cleared in Dispose, so the event handlers are attached once and
    /// detached once.
    /// </summary>
    private Game? _game;
    private bool _disposed;

    public ActionBar(FontAsset font, WidgetTheme theme)
    {
        _theme = theme;
        _shape = new RectangleShape();
        // Six points, matching the six vertices UiShapes.Face writes.
        _surface = new ConvexShape(6);
        _name = new TextLabel(font, 11);
        _binding = new TextLabel(font, 12);
        _readout = new TextLabel(font, 12);
        _cells = [];
    }

    public Action<RenderTarget, string, FloatRect>? DrawIcon { get; set; }

    public IReadOnlyList<ActionSlotCell> Cells => _cells;

    public void Draw(Game game, IReadOnlyList<ActionSlotState> slots, UiRect bounds,
        float size = 64, float gap = 8)
    {
        if (_disposed) return;
        if (_game is null)
        {
            _game = game;
            // Strong game references make an orphaned bar the only
            // owner of disposal.  Bind it to the engine lifetime too:
            // native SFML resources must always be released before the
            // graphics device itself.
            game.Closed += Dispose;
            game.RoomChanged += LeaveRoom;
        }
        // Runs every frame so raster sizes follow changes to game.UiScale; all three labels use a
        // logical size of 14, replacing the sizes given in the constructor.
        UiText.Crisp(_name, 14, game.UiScale);
        UiText.Crisp(_binding, 14, game.UiScale);
        UiText.Crisp(_readout, 14, game.UiScale);
        _cells = ActionSlotLayout.Arrange(slots, bounds, size, gap);
        foreach (var cell in _cells)
        {
            var r = cell.Bounds;
            _shape.Position = new Vector2f(r.X, r.Y);
            _shape.Size = new Vector2f(r.Width, r.Height);
            UiShapes.Face(_surface, new FloatRect(r.X, r.Y, r.Width, r.Height), _theme.Ribbon, 6);
            _surface.FillColor = cell.State.Available == false ? _theme.Surface : _theme.SurfaceRaised;
            game.Window.Draw(_surface);
            // The icon area is inset 9 px on each side, 8 px at the top and 21 px at the bottom,
            // leaving room for the name; a 64x64 cell gives a 46x35 area, and Math.Max keeps both
            // sides at least 1.
            if (cell.State.Icon is not null)
                DrawIcon?.Invoke(game.Window, cell.State.Icon,
                    new FloatRect(r.X + 9, r.Y + 8, Math.Max(1, r.Width - 18), Math.Max(1, r.Height - 29)));
            // The shade rises from the bottom edge, so a fraction of 0.25 on a 64 px cell darkens
            // the lowest 16 px; a null or non-positive fraction draws nothing.
            if (cell.State.CooldownFraction is float fraction && fraction > 0)
            {
                _shape.Position = new Vector2f(r.X, r.Bottom - r.Height * fraction);
                _shape.Size = new Vector2f(r.Width, r.Height * fraction);
                _shape.FillColor = new Color(8, 12, 18, 150);
                game.Window.Draw(_shape);
            }
            _binding.Value = cell.State.Binding;
            _binding.Color = _theme.Accent;
            _binding.Position = new Vector2f(r.X + 5, r.Y + 3);
            _binding.Draw();
            float lineWidth = Math.Max(1, r.Width - 12);
            string[] nameLines = UiText.Wrap(_name, cell.State.Name, lineWidth).Split('\n');
            // Wrapped names of up to two lines are shown as they are; longer names keep the first
            // line, and the remaining lines are joined into one line that is ellipsized to the
            // same width.
            string label = nameLines.Length <= 2
                ? string.Join('\n', nameLines)
                : nameLines[0] + "\n" + UiText.Ellipsize(_name,
                    string.Join(' ', nameLines.Skip(1)), lineWidth);
            _name.Value = label;
            _name.Color = _theme.Text;
            // The name sits 38 px above the bottom but no higher than 22 px below the top, which
            // keeps it under the binding; in a 64 px cell it starts 26 px down.
            _name.Position = new Vector2f(r.X + 6, Math.Max(r.Y + 22, r.Bottom - 38));
            _name.Draw();
            // A remaining cooldown takes precedence and is rounded up, so 2.3 shows "3"; otherwise
            // the charge count is shown, and with neither the text is empty and nothing is drawn.
            string text = cell.State.CooldownRemaining is > 0 and float remaining
                ? MathF.Ceiling(remaining).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : cell.State.Charges?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            if (text.Length > 0)
            {
                _readout.Value = text;
                _readout.Color = _theme.Text;
                _readout.Position = new Vector2f(r.Right - 21, r.Y + 4);
                _readout.Draw();
            }
        }
    }

    /// <summary>
    /// Matches against the cells from the latest Draw, so a hit reflects the layout of the last
    /// frame drawn.
    /// </summary>
    public ActionSlotState? Pick(Vector2f pointer)
        => _cells.FirstOrDefault(c => c.Bounds.Contains(new System.Numerics.Vector2(pointer.X, pointer.Y))).State;

    /// <summary>
    /// Any room change disposes the bar, whatever the room name is.
    /// </summary>
    private void LeaveRoom(string room) => Dispose();

    public void Dispose()
    {
        // Dispose can be called repeatedly; it detaches from the game before releasing the shapes.
        if (_disposed) return;
        _disposed = true;
        if (_game is { } game)
        {
            game.Closed -= Dispose;
            game.RoomChanged -= LeaveRoom;
            _game = null;
        }
        _shape.Dispose();
        _surface.Dispose();
    }
}
