/*
 * Lets the player hover or Alt-click units to inspect their name and health, and lets permitted
 * players have the camera follow a selected unit. UpdateInput, ApplyCamera and Draw each pull a
 * fresh unit list from the source delegate, and the first two reset the follow camera when
 * State.Synchronize reports a new epoch. UpdateInput turns keys and clicks into selection, focus
 * and follow actions. ApplyCamera moves and narrows the game camera onto the resolved target, and
 * Draw paints the corner brackets, the card and the help button. OverUi tests the card rectangle
 * from the last Draw.
 */
using System.Linq;
using TalvoVia;
using Talnodor.TopDown.UI;
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>Reviews exact players without permitting the hover to become an action.</summary>
public sealed class UnitInspection
{
    private readonly Func<IReadOnlyList<UnitPresentation>> _source;
    private readonly Func<bool> _master;
    private readonly Func<bool> _localAlive;
    private readonly Func<Vector2f, bool> _overHud;
    private readonly Func<long> _epoch;
    private readonly UiWidgets _widgets;
    private readonly WidgetTheme _theme;
    private IReadOnlyList<UnitPresentation> _units = Array.Empty<UnitPresentation>();
    private readonly InspectionGesture _gesture = new();
    /// <summary>
    /// Bounds of the card from the last Draw, or empty when none was placed, so a click on the card
    /// is not taken as a world pick.
    /// </summary>
    private FloatRect _card;
    private Vector2f _lastSize;
    /// <summary>
    /// Key the camera was last narrowed for, so the width cap is applied once per new target rather
    /// than overriding zoom every frame.
    /// </summary>
    private UnitKey? _appliedTarget;

    /// <summary>
    /// Converted at 32 pixels per metre, so the default 38 caps the followed view at 1216 pixels
    /// wide.
    /// </summary>
    public float FollowWidthMetres { get; set; } = 38f;
    public InspectionState State { get; } = new();
    public CameraFollowState Camera { get; } = new();
    public string? ReviewState { get; set; }
    public InputConsumption Consumption { get; private set; }
    public Action<int>? MoveHudFocus { get; set; }

    public UnitInspection(Func<IReadOnlyList<UnitPresentation>> source,
                          Func<bool> master, Func<bool> localAlive,
                          Func<Vector2f, bool> overHud, FontAsset regular,
                          FontAsset medium, WidgetTheme theme,
                          Func<long>? epoch = null)
    {
        _source = source; _master = master; _localAlive = localAlive;
        _overHud = overHud; _theme = theme; _epoch = epoch ?? (() => 0);
        _widgets = new UiWidgets(regular, medium, theme);
    }

    private static Game Game => Game.ActiveGame;

    public bool OverUi(Vector2f point) =>
        _overHud(point) || _card.Contains(point.X, point.Y) || HelpBounds.Contains(point.X, point.Y);

    /// <summary>
    /// Matches the 30-pixel square where Draw places the help widget, 10 and 8 pixels in from the
    /// viewport's top-left corner.
    /// </summary>
    private static FloatRect HelpBounds =>
        new(Game.Camera.Viewport.Left * Game.UiSize.X + 10f,
            Game.Camera.Viewport.Top * Game.UiSize.Y + 8f, 30f, 30f);

    /// <summary>Clears review state without consuming the gesture that requested it.</summary>
    public bool Dismiss()
    {
        Camera.Reset();
        _card = default;
        return State.Dismiss();
    }

    /// <summary>Discards review state after the remote world rejoins or is torn down.</summary>
    public void Reset()
    {
        State.Dismiss();
        Camera.Reset();
        _units = Array.Empty<UnitPresentation>();
        _card = default;
    }

    /// <summary>Converts the authoritative world radius into a pixel bound through the current lens.</summary>
    public static UiRect ProjectBody(System.Numerics.Vector2 position, float radiusMetres = 0.75f)
    {
        var game = Game;
        var camera = game.Camera;
        var vp = camera.Viewport;
        float viewportW = game.UiSize.X * vp.Width, viewportH = game.UiSize.Y * vp.Height;
        // World metres become pixels at 32 per metre and are made relative to the camera centre.
        // They are then scaled by viewport pixels per camera pixel and offset to the viewport's
        // on-screen centre, and Math.Max guards a zero camera size.
        float x = (position.X * 32f - camera.Position.X) / Math.Max(1f, camera.Size.X) * viewportW
            + game.UiSize.X * vp.Left + viewportW / 2f;
        float y = (position.Y * 32f - camera.Position.Y) / Math.Max(1f, camera.Size.Y) * viewportH
            + game.UiSize.Y * vp.Top + viewportH / 2f;
        // For example, the default 0.75 m is 24 camera pixels, which is 12 screen pixels for a
        // 1216-pixel camera in a 608-pixel viewport. That gives a 24 by 33.6 rectangle reaching
        // further below the centre than above.
        float radius = Math.Clamp(radiusMetres * 32f / Math.Max(1f, camera.Size.X) * viewportW, 9f, 42f);
        return new UiRect(x - radius, y - radius, radius * 2f, radius * 2.8f);
    }

    /// <summary>Reads only client intent. The snapshot remains the only health source.</summary>
    public void UpdateInput(bool modal = false)
    {
        bool resized = _lastSize != Game.UiSize;
        if (State.Synchronize(_epoch())) Camera.Reset();
        _lastSize = Game.UiSize;
        _units = _source();
        bool alt = Game.IsKeyDown(Keyboard.Key.LAlt) || Game.IsKeyDown(Keyboard.Key.RAlt);
        bool pointer = Game.IsMouseButtonDown(Mouse.Button.Left);
        bool pressed = Game.IsMouseButtonPressed(Mouse.Button.Left);
        bool suppressed = _gesture.Update(alt, pressed, pointer);
        var mouse = Game.MouseUiPosition;
        var point = new System.Numerics.Vector2(mouse.X, mouse.Y);
        State.Update(_units, point, Game.DeltaSeconds,
            modal || _overHud(mouse) || resized, Game.UiScale);
        Consumption = InputConsumption.Resolve(OverUi(mouse), false, modal || resized, suppressed);
        // On modal or resize frames only hover and consumption are refreshed, and focus, clicks,
        // follow and selection are skipped.
        if (modal || resized) return;
        if (Game.IsKeyPressed(Keyboard.Key.Tab))
        {
            int direction = Game.IsKeyDown(Keyboard.Key.LShift) ? -1 : 1;
            // While a unit is selected, or no HUD focus hook is set, Tab cycles the card's
            // widgets; otherwise it moves HUD focus. Shift reverses the direction.
            if (State.Selected is not null || MoveHudFocus is null) _widgets.MoveFocus(direction);
            else MoveHudFocus(direction);
        }
        string? action = pressed && !suppressed
            ? _widgets.Hits.FirstOrDefault(h => h.Bounds.Contains(mouse.X, mouse.Y)).Id : null;
        if (Game.IsKeyPressed(Keyboard.Key.Enter)) action = _widgets.FocusedAction;
        if (action == "follow")
        {
            if (_units.FirstOrDefault(u => State.Selected is { } key && u.Key == key) is { } target) Camera.Follow(
                target, _master(), _localAlive());
        }
        // Selection needs Alt held with a fresh left press away from any UI, so a plain click here
        // never becomes a pick.
        if (pressed && alt && !OverUi(mouse))
            State.Select(InspectionState.Pick(_units, point)?.Key);
        if (Game.IsKeyPressed(Keyboard.Key.Home)) Camera.Reset();
    }

    /// <summary>Resolves and applies the visual camera for the current frame.</summary>
    public bool ApplyCamera()
    {
        _units = _source();
        if (State.Synchronize(_epoch())) Camera.Reset();
        // Manual camera control is only for the Master holding the middle button over the world,
        // and only when the pointer isn't already consumed by the UI.
        bool manual = _master() && !Consumption.Pointer && Game.IsMouseButtonDown(Mouse.Button.Middle)
            && !OverUi(Game.MouseUiPosition);
        var target = Camera.Resolve(_units, _master(), _localAlive(), manual);
        // Clearing _appliedTarget here means the width cap is reapplied when a target appears
        // again.
        if (target is null) { _appliedTarget = null; return false; }
        if (_master() && _appliedTarget != target.Key)
        {
            float width = Math.Min(Game.Camera.Size.X, FollowWidthMetres * 32f);
            // The view only narrows, never widens, and keeps its aspect ratio: a 1920 by 1080
            // camera with the default cap becomes 1216 by 684.
            Game.Camera.Size = new Vector2f(width, width * Game.Camera.Size.Y / Math.Max(1f, Game.Camera.Size.X));
        }
        _appliedTarget = target.Key;
        // The camera centres on the target at 32 pixels per metre every frame a target resolves,
        // unlike the width change.
        Game.Camera.Position = new Vector2f(target.Position.X * 32f, target.Position.Y * 32f);
        return true;
    }

    public void Draw()
    {
        _units = _source();
        // When ReviewState is inspect or follow and nothing is selected after 0.4 seconds, the
        // first non-local unit, or failing that the first unit, is selected, and it is also
        // followed under follow.
        if (ReviewState is "inspect" or "follow" && Game.ElapsedSeconds > 0.4f && State.Selected is null
            && (_units.FirstOrDefault(u => !u.Local) ?? _units.FirstOrDefault()) is { } autoSelect)
        {
            State.Select(autoSelect.Key);
            if (ReviewState == "follow") Camera.Follow(autoSelect, _master(), _localAlive());
        }
        _widgets.BeginFrame(Game.MouseUiPosition, Game.UiScale);
        // A selection whose unit has vanished or died is dismissed, which also resets the follow
        // camera.
        if (State.Selected is { } selectedKey && !_units.Any(u => u.Key == selectedKey && u.Alive)) Dismiss();
        var target = _units.FirstOrDefault(u => (State.Selected ?? State.Hovered) is { } key && u.Key == key);
        _card = default;
        if (target is not null)
        {
            // Corner brackets frame the unit in the world before any UI text appears.
            var body = target.Body;
            // Each corner gets one horizontal and one vertical arm, 2 pixels thick and at most 9
            // pixels or a quarter of the body width long.
            float arm = Math.Min(9f, body.Width * 0.25f);
            foreach (float sx in new[] { body.X, body.Right - arm }) foreach (float sy in new[] { body.Y, body.Bottom - 2f })
                _widgets.Panel(sx, sy, arm, 2f, _theme.Accent);
            foreach (float sx in new[] { body.X, body.Right - 2f }) foreach (float sy in new[] { body.Y, body.Bottom - arm })
                _widgets.Panel(sx, sy, 2f, arm, _theme.Accent);
            var vp = Game.Camera.Viewport;
            var area = new UiRect(vp.Left * Game.UiSize.X, vp.Top * Game.UiSize.Y,
                vp.Width * Game.UiSize.X, vp.Height * Game.UiSize.Y);
            // The card is 290 pixels wide unless the viewport is narrower, and a selected card is
            // taller to leave room for the Follow toggle.
            float width2 = Math.Min(290f, area.Width - 16f);
            var desired = new System.Numerics.Vector2(width2, State.Selected is not null ? 124f : 76f);
            UiRect placed;
            // A selected card is pinned top-right; a hover card follows the unit and is skipped
            // when it doesn't fit.
            if (State.Selected is not null)
                placed = new UiRect(area.X + area.Width - desired.X - 8f, area.Y + 8f, desired.X, desired.Y);
            else if (!UiLayout.TryPlace(new System.Numerics.Vector2(body.Center.X, body.Y),
                desired, area, Array.Empty<UiRect>(), out placed)) goto help;
            _card = new FloatRect(placed.X, placed.Y, placed.Width, placed.Height);
            _widgets.Surface(_card, true);
            _widgets.Caption(placed.X + 14f, placed.Y + 10f, target.Name, _theme.Text);
            _widgets.Caption(placed.X + 14f, placed.Y + 31f, $"Health {target.Health:0} / {target.MaximumHealth:0}", _theme.TextMuted);
            _widgets.Bar(new FloatRect(placed.X + 14f, placed.Y + 55f, placed.Width - 28f, 5f),
                target.Health, target.MaximumHealth, _theme.Accent);
            // Only a selected card gets the toggle, and it is disabled with a reason when
            // CanFollow rejects the target for this player.
            if (State.Selected is not null)
                _widgets.Toggle(new UiButton
                {
                    Id = "follow", Label = Camera.Target == target.Key ? "Following" : "Follow",
                    DisabledReason = CameraFollowState.CanFollow(target, _master(), _localAlive())
                        ? null : "Follow teammates while waiting to respawn"
                }, placed.X + 10f, placed.Y + 70f, placed.Width - 20f);
        }

        // Reached directly by goto when a hover card can't be placed, so the help button is still
        // drawn.
        help:
        var help = Game.Camera.Viewport;
        _widgets.Help("inspection", help.Left * Game.UiSize.X + 10f, help.Top * Game.UiSize.Y + 8f,
            "Hover a unit for health. Alt + left click selects without attacking or using a tool. Select again to clear. Follow is available to the Master and to fallen challengers watching a teammate. Home restores your camera. Wheel zooms only over the arena.");
        _widgets.EndFrame();
    }
}
