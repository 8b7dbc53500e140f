using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalvoVia;
using Talnodor.TopDown.UI;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
///     Draws the real action-slot contract without making SFML responsible for cooldown,
///     activation or requirement arithmetic. The caller asks <see cref="ActionSlotLayout" />
///     for a geometrically stable grid and paints the state projected from current combat data.
/// </summary>
public sealed class ActionBar : IDisposable
{
    private readonly RectangleShape _shape = new();
    private readonly ConvexShape _surface = new(6);
    private readonly TextLabel _name;
    private readonly TextLabel _binding;
    private readonly TextLabel _readout;
    private WidgetTheme _theme;
    private IReadOnlyList<ActionSlotCell> _cells = [];
    private Game? _game;
    private bool _disposed;

    public ActionBar(FontAsset font, WidgetTheme theme)
    {
        _theme = theme;
        _name = new TextLabel(font, 11);
        _binding = new TextLabel(font, 12);
        _readout = new TextLabel(font, 12);
    }

    /// <summary>Application hook that draws an icon in the supplied rectangle.</summary>
    public Action<RenderTarget, string, FloatRect>? DrawIcon { get; set; }

    /// <summary>Latest virtual-pixel geometry, exposed for hit testing and tests.</summary>
    public IReadOnlyList<ActionSlotCell> Cells => _cells;

    /// <summary>
    ///     Covers a slot that cannot fire with a dimming veil and mutes its binding and label.
    /// </summary>
    public bool BlockedVeil { get; set; }

    /// <summary>
    ///     Renders a slot's resource cost from its projected state, in the recessed corner, when no
    ///     timer or charge count occupies it. The default keeps every other bar's layout as it was.
    /// </summary>
    public bool ShowCost { get; set; }

    /// <summary>
    ///     Swaps the skill's label for its own reason when it cannot fire, so a slot that says why is
    ///     not also telling you it works. Only the host that has to state the cost wants this.
    /// </summary>
    public bool ShowBlockedReason { get; set; }

    public void Draw(Game game, IReadOnlyList<ActionSlotState> slots, UiRect bounds,
        float size = 64, float gap = 8)
    {
        // After disposal, which leaving a room or closing the game triggers, every later Draw
        // returns here, so a host needs a new bar to draw again.
        if (_disposed) return;
        // Only the first Draw binds a game. Its Closed and RoomChanged events dispose the bar, and
        // later calls with a different game never rebind.
        if (_game == null)
        {
            _game = game;
            game.Closed += Dispose;
            game.RoomChanged += LeaveRoom;
        }

        // Text sizes are reapplied every frame at the current interface scale, so the labels keep
        // whole-pixel glyphs however the host is projected.
        UiText.Crisp(_name, _theme.TextSize(14), game.UiScale);
        UiText.Crisp(_binding, _theme.TextSize(14), game.UiScale);
        UiText.Crisp(_readout, _theme.TextSize(14), game.UiScale);
        // The layout is replaced every frame, so Pick and Cells always answer for the most
        // recently drawn geometry.
        _cells = ActionSlotLayout.Arrange(slots, bounds, size, gap);
        // Theme radii above 10 are capped so slot corners stay within the slot's proportions.
        float radius = Math.Min(_theme.Radius, 10);

        foreach (ActionSlotCell cell in _cells)
        {
            UiRect b = cell.Bounds;
            // Only an explicit false blocks a slot.
            bool blocked = cell.State.Available == false;
            _shape.Position = new Vector2f(b.X, b.Y);
            _shape.Size = new Vector2f(b.Width, b.Height);
            UiShapes.Themed(_surface, new FloatRect(b.X, b.Y, b.Width, b.Height), _theme, radius, 6);
            _surface.FillColor = blocked ? _theme.Surface : _theme.SurfaceRaised;
            game.Window.Draw(_surface);
            string? icon = cell.State.Icon;
            if (icon != null)
                DrawIcon?.Invoke(game.Window, icon, new FloatRect(
                    b.X + 9, b.Y + 8, Math.Max(1, b.Width - 18), Math.Max(1, b.Height - 29)));
            if (blocked && BlockedVeil)
            {
                // The veil repaints the same polygon, so it follows the rounded or cut outline
                // instead of a rectangle.
                _surface.FillColor = new Color(6, 9, 11, 120);
                game.Window.Draw(_surface);
            }

            // Cooldown wipe: rises from the bottom of the slot as time remains, the canonical clock
            // idiom. `null` means the host has no cooldown to publish (a target prompt, a helmet).
            if (cell.State.CooldownFraction is { } progress && progress > 0)
            {
                // The height scales with the fraction: 0.25 on a 64 px slot draws a 16 px band
                // anchored to the bottom edge.
                _shape.Position = new Vector2f(b.X, b.Bottom - b.Height * progress);
                _shape.Size = new Vector2f(b.Width, b.Height * progress);
                _shape.FillColor = new Color(8, 12, 18, 150);
                game.Window.Draw(_shape);
            }

            // Binding stays on the top edge, with the readout in the corner opposite it.
            _binding.Value = cell.State.Binding;
            _binding.Color = blocked && BlockedVeil ? _theme.TextMuted : _theme.Accent;
            _binding.Position = new Vector2f(b.X + 5, b.Y + 3);
            _binding.Draw();
            // This leaves 6 px padding on each side, with a minimum of 1 px so measuring never
            // gets a non-positive width.
            float nameWidth = Math.Max(1, b.Width - 12);

            // Wrapped and then ellipsized at an exact bound, not at a character count: several skill
            // names are wider than a slot however small the glyphs.
            bool reasoned = blocked && ShowBlockedReason
                && cell.State.BlockedReason is { Length: > 0 };
            string[] labelLines = UiText.Wrap(_name, reasoned ? cell.State.BlockedReason! : cell.State.Name, nameWidth)
                .Split('\n');
            // A label never exceeds two lines. Beyond that the first line is kept, and the rest is
            // rejoined with spaces and ellipsized into the second.
            _name.Value = labelLines.Length <= 2
                ? string.Join('\n', labelLines)
                : labelLines[0] + "\n" + UiText.Ellipsize(
                    _name, string.Join(' ', labelLines.Skip(1)), nameWidth);
            _name.Color = reasoned ? _theme.Attention
                : blocked && BlockedVeil ? _theme.TextMuted : _theme.Text;
            // Sits on the lower edge, where the panel has to hold two lines; the binding owns the
            // top, so the label is never placed above the binding's line.
            _name.Position = new Vector2f(b.X + 6, Math.Max(b.Y + 22, b.Bottom - 38));
            _name.Draw();

            // Timed actions keep their state out of the copy. A charged action uses the same recessed
            // corner only when no timer occupies it, so the common path is a no-op.
            string readout = cell.State.CooldownRemaining is { } remaining and > 0
                ? MathF.Ceiling(remaining).ToString(CultureInfo.InvariantCulture)
                : cell.State.Charges?.ToString(CultureInfo.InvariantCulture) ?? "";
            if (readout.Length > 0)
            {
                _readout.Value = readout;
                _readout.Color = _theme.Text;
                _readout.Position = new Vector2f(b.Right - 21, b.Y + 4);
                _readout.Draw();
            }
            else if (ShowCost
                && cell.State.ResourceCost is { } cost and > 0 && float.IsFinite(cost))
            {
                _readout.Value = MathF.Round(cost).ToString(CultureInfo.InvariantCulture);
                _readout.Position = default;
                // A slot that cannot fire wears `Attention` on its cost, the same tone as its blocked
                // reason; otherwise the cost reads muted.
                _readout.Color = blocked ? _theme.Attention : _theme.TextMuted;
                // The cost is right-aligned 6 px from the edge using the width measured after its
                // text is set. A cost of 12.6 shows as "13".
                _readout.Position = new Vector2f(b.Right - 6 - _readout.GlobalBounds.Width, b.Y + 4);
                _readout.Draw();
            }
        }
    }

    /// <summary>
    /// This tests against the last drawn cells; where cells overlap, the first in layout order
    /// wins.
    /// </summary>
    public ActionSlotState? Pick(Vector2f pointer) =>
        _cells.FirstOrDefault(c => c.Bounds.Contains(new System.Numerics.Vector2(pointer.X, pointer.Y)))
            .State;

    /// <summary>
    /// Leaving any room disposes the bar permanently, not just for that room.
    /// </summary>
    private void LeaveRoom(string room) => Dispose();

    public void Dispose()
    {
        // Dispose is idempotent. Unsubscribing releases the bar from the game's events.
        if (_disposed) return;
        _disposed = true;
        Game? game = _game;
        if (game != null)
        {
            game.Closed -= Dispose;
            game.RoomChanged -= LeaveRoom;
            _game = null;
        }

        _shape.Dispose();
        _surface.Dispose();
    }
}

/// <summary>
///     Maps an equipment vocabulary onto the action-bar primitive while keeping the original
///     helmet/chest semantics visible at the application layer.
/// </summary>
public sealed class EquipmentBar : IDisposable
{
    private readonly ActionBar _bar;
    private IReadOnlyList<EquipmentSlotState> _equipment = [];

    public EquipmentBar(FontAsset font, WidgetTheme theme) => _bar = new ActionBar(font, theme);

    public ActionBar Renderer => _bar;

    public void Draw(Game game, IReadOnlyList<EquipmentSlotState> equipment, UiRect bounds,
        float size = 56)
    {
        // The list is kept so Pick can map a hit back to the entry drawn this frame.
        _equipment = equipment;
        _bar.Draw(game, equipment
            .Select((s, i) => new ActionSlotState(i, s.Label, s.Slot, s.Icon, s.Description, s.CanChange))
            .ToArray(), bounds, size, 8);
    }

    public EquipmentSlotState? Pick(Vector2f pointer)
    {
        ActionSlotState? state = _bar.Pick(pointer);
        return state == null ? null : _equipment[state.Slot];
    }

    public void Dispose() => _bar.Dispose();
}

/// <summary>Retained gauge rendering for vertical and horizontal bars.</summary>
public sealed class ResourceBar : IDisposable
{
    private readonly RectangleShape _back = new();
    private readonly RectangleShape _fill = new();

    public void Draw(RenderTarget target, FloatRect rect, float value, float maximum,
        Color background, Color fill)
    {
        // An empty or inverted rectangle draws nothing, not even the background.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        _back.Position = new Vector2f(rect.Left, rect.Top);
        _back.Size = new Vector2f(rect.Width, rect.Height);
        _back.FillColor = background;
        _back.OutlineThickness = 0;
        target.Draw(_back);

        float ratio = UiLayout.Fraction(value, maximum);
        // A non-positive fraction leaves only the background. The fill grows from the left edge.
        if (ratio <= 0) return;
        _fill.Position = _back.Position;
        _fill.Size = new Vector2f(rect.Width * ratio, rect.Height);
        _fill.FillColor = fill;
        target.Draw(_fill);
    }

    public void Dispose()
    {
        _back.Dispose();
        _fill.Dispose();
    }
}
