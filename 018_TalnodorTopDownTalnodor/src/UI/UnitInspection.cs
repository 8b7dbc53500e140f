/*
 * Lets the player inspect units on screen: hovering a unit shows a small card, Alt+click selects
 * it for a larger card with health and a follow toggle, and the camera can track the followed
 * unit. Each frame UpdateInput reads keys and mouse, refreshes the unit list, updates
 * InspectionState and decides what input the inspection consumes. ApplyCamera then points the game
 * camera at the resolved follow target. Draw builds the brackets, card and help widgets and
 * records the card bounds, which OverUi and the next UpdateInput use for hit tests.
 */
using System.Numerics;
using SFML.Graphics;
using SFML.System;
using TalvoVia;
using Talnodor.TopDown.UI;
using GolgedarFont = TalvoVia.FontAsset;

namespace Talnodor.TopDown.Talnodor.UI;

public sealed class UnitInspection(
    Func<IReadOnlyList<UnitPresentation>> source,
    Func<bool> master,
    Func<bool> localAlive,
    Func<Vector2f, bool> overHud,
    GolgedarFont regular,
    GolgedarFont medium,
    WidgetTheme theme,
    Func<long>? epoch = null)
{
    /// <summary>
    /// Static, so every instance shares it; it converts world metres to camera units in ProjectBody
    /// and ApplyCamera.
    /// </summary>
    public static float PixelsPerMetre { get; set; } = 32;
    /// <summary>
    /// With the default scale the follow width cap is 38 × 32 = 1216 camera units.
    /// </summary>
    public float FollowWidthMetres { get; set; } = 38;
    public static float MinimumBodyPixels { get; set; } = 18;
    public string? ReviewState { get; set; }
    public bool ShowHelp { get; set; } = true;
    public Action<int>? MoveHudFocus { get; set; }
    public InspectionState State { get; } = new();
    public CameraFollowState Camera { get; } = new();
    public InputConsumption Consumption { get; private set; } = InputConsumption.None;
    public Func<UiRect>? SafeArea { get; set; }

    private static Game Game => Game.ActiveGame;

    /// <summary>
    /// _card holds the bounds from the most recent Draw, so this hit test reflects the previous
    /// frame's card.
    /// </summary>
    public bool OverUi(Vector2f point) =>
        overHud(point) || _card.Contains(point.X, point.Y) || ShowHelp && HelpBounds.Contains(point.X, point.Y);

    /// <summary>
    /// Without SafeArea the area is the viewport's fractions scaled by the UI size; for example, a
    /// viewport width of 0.5 on a 1280-wide UI gives 640.
    /// </summary>
    private UiRect Area => SafeArea?.Invoke() ?? new UiRect(
        Game.Camera.Viewport.Left * Game.UiSize.X,
        Game.Camera.Viewport.Top * Game.UiSize.Y,
        Game.Camera.Viewport.Width * Game.UiSize.X,
        Game.Camera.Viewport.Height * Game.UiSize.Y);

    private FloatRect HelpBounds { get { var a = Area; return new(a.X + 10, a.Y + 8, 30, 30); } }
    /// <summary>
    /// Returns whatever State.Dismiss reports, after the camera follow and card bounds are cleared.
    /// </summary>
    public bool Dismiss() { Camera.Reset(); _card = default; return State.Dismiss(); }

    public void Reset()
    {
        State.Dismiss();
        Camera.Reset();
        _units = [];
        _card = default;
    }

    /// <summary>
    /// The world point is scaled to camera units and offset from the camera centre. It is divided
    /// by the view size, clamped to at least 1 to avoid dividing by zero, then scaled to viewport
    /// pixels and shifted to the viewport centre.
    /// </summary>
    public static UiRect ProjectBody(Vector2 position, float radiusMetres = 0.75f)
    {
        var game = Game;
        var view = game.Camera; var viewport = view.Viewport;
        var width = game.UiSize.X * viewport.Width; var height = game.UiSize.Y * viewport.Height;
        var pixelsPerMetre = PixelsPerMetre;
        var centerX = (position.X * pixelsPerMetre - view.Position.X) / Math.Max(1, view.Size.X) * width + game.UiSize.X * viewport.Left + width / 2;
        var centerY = (position.Y * pixelsPerMetre - view.Position.Y) / Math.Max(1, view.Size.Y) * height + game.UiSize.Y * viewport.Top + height / 2;
        var minimumRadius = Math.Max(1, MinimumBodyPixels * 0.5f);
        // For example, 0.75 m × 32 = 24 units; with a 1216-wide view and a 640-pixel viewport that
        // gives about 12.6 px, above the default minimum of 9.
        var radius = Math.Clamp(radiusMetres * pixelsPerMetre / Math.Max(1, view.Size.X) * width, minimumRadius, Math.Max(42, minimumRadius));
        return new(centerX - radius, centerY - radius, radius * 2, radius * 2.8f);
    }

    private IReadOnlyList<UnitPresentation> _units = [];
    private readonly InspectionGesture _gesture = new();
    private readonly UiWidgets _widgets = new(regular, medium, theme);
    private FloatRect _card;
    private Vector2f _lastSize;
    /// <summary>
    /// The last unit the camera was applied to, so the zoom runs only when the target changes.
    /// </summary>
    private UnitKey? _appliedTarget;

    public void UpdateInput(bool modal = false)
    {
        // A frame where the UI size changed is treated like a modal frame: state still updates,
        // but no key or click acts.
        var changed = _lastSize != Game.UiSize;
        // A missing epoch source counts as 0; when Synchronize reports a change, the follow is
        // reset.
        if (State.Synchronize((epoch ?? (() => 0L))())) Camera.Reset();
        _lastSize = Game.UiSize;
        _units = source();
        var alt = Game.IsKeyDown(SFML.Window.Keyboard.Key.LAlt) || Game.IsKeyDown(SFML.Window.Keyboard.Key.RAlt);
        var mouseDown = Game.IsMouseButtonDown(SFML.Window.Mouse.Button.Left);
        var mousePressed = Game.IsMouseButtonPressed(SFML.Window.Mouse.Button.Left);
        var suppressed = _gesture.Update(alt, mousePressed, mouseDown);
        var mouse = Game.MouseUiPosition;
        var point = new System.Numerics.Vector2(mouse.X, mouse.Y);
        State.Update(_units, point, Game.DeltaSeconds, modal || overHud(mouse) || changed, Game.UiScale);
        // Consumption is worked out before the early return, so modal and resize frames still
        // report it.
        Consumption = InputConsumption.Resolve(OverUi(mouse), false, modal || changed, suppressed);
        if (modal || changed) return;
        if (Game.IsKeyPressed(SFML.Window.Keyboard.Key.Tab))
        {
            var direction = Game.IsKeyDown(SFML.Window.Keyboard.Key.LShift) ? -1 : 1;
            // Shift reverses the direction. With a selection, or with no HUD handler, Tab cycles
            // the card's widgets; otherwise focus moves in the HUD.
            if (State.Selected is not null || MoveHudFocus is null) _widgets.MoveFocus(direction);
            else MoveHudFocus(direction);
        }
        // A click the Alt gesture takes triggers no widget.
        var action = mousePressed && !suppressed ? _widgets.Hits.FirstOrDefault(h => h.Bounds.Contains(mouse.X, mouse.Y)).Id : null;
        // Enter replaces any clicked action with the focused widget's action.
        if (Game.IsKeyPressed(SFML.Window.Keyboard.Key.Enter))
            action = _widgets.FocusedAction;
        if (action == "follow")
        {
            var target = _units.FirstOrDefault(u => u.Key == State.Selected);
            if (target is not null) Camera.Follow(target, master(), localAlive());
        }
        if (mousePressed && alt && !OverUi(mouse))
            State.Select(InspectionState.Pick(_units, point)?.Key);
        if (Game.IsKeyPressed(SFML.Window.Keyboard.Key.Home)) Camera.Reset();
    }

    public bool ApplyCamera()
    {
        _units = source();
        if (State.Synchronize((epoch ?? (() => 0L))())) Camera.Reset();
        // Manual scrubbing needs the master flag, a held middle button, and a pointer that is
        // neither consumed nor over the UI.
        var manualScrub = master() && !Consumption.Pointer && Game.IsMouseButtonDown(SFML.Window.Mouse.Button.Middle)
            && !OverUi(Game.MouseUiPosition);
        var unit = Camera.Resolve(_units, master(), localAlive(), manualScrub);
        if (unit is null) { _appliedTarget = null; return false; }
        if (master() && _appliedTarget != unit.Key)
        {
            // Min means the camera can zoom in but never out. The height keeps the aspect ratio,
            // so 1600×900 becomes 1216×684.
            var zoom = Math.Min(Game.Camera.Size.X, FollowWidthMetres * PixelsPerMetre);
            Game.Camera.Size = new(zoom, zoom * Game.Camera.Size.Y / Math.Max(1, Game.Camera.Size.X));
        }
        _appliedTarget = unit.Key;
        Game.Camera.Position = new(unit.Position.X * PixelsPerMetre, unit.Position.Y * PixelsPerMetre);
        return true;
    }

    public void Draw()
    {
        _units = source();
        // In the review states, after 0.4 s with nothing selected, the first non-local unit is
        // chosen, or else the first unit.
        if (ReviewState is "inspect" or "follow" && Game.ElapsedSeconds > .4f && State.Selected is null)
        {
            var first = _units.FirstOrDefault(u => !u.Local) ?? _units.FirstOrDefault();
            if (first is not null)
            {
                State.Select(first.Key);
                if (ReviewState == "follow") Camera.Follow(first, master(), localAlive());
            }
        }
        _widgets.BeginFrame(Game.MouseUiPosition, Game.UiScale);
        // The selection is dropped once its unit is missing or dead.
        if (State.Selected is { } selectedKey && !_units.Any(u => u.Key == selectedKey && u.Alive)) Dismiss();
        // With no selection, the hovered unit is shown instead.
        var selected = _units.FirstOrDefault(u => u.Key == (State.Selected ?? State.Hovered));
        _card = default;
        if (selected is not null)
        {
            // The corner length is at most 9 px or a quarter of the body width. The loops draw
            // four 2 px-thick horizontal and four vertical bars as corner brackets.
            var body = selected.Body; var corner = MathF.Min(9, body.Width * 0.25f);
            foreach (var x in new[] { body.X, body.Right - corner })
                foreach (var y in new[] { body.Y, body.Bottom - 2 })
                    _widgets.Panel(x, y, corner, 2, theme.Accent, null, 1);
            foreach (var x in new[] { body.X, body.Right - 2 })
                foreach (var y in new[] { body.Y, body.Bottom - corner })
                    _widgets.Panel(x, y, 2, corner, theme.Accent, null, 1);
            var area = Area; var strings = UiStrings.Current;
            // The selected card is taller so there is room for the follow toggle.
            var size = new Vector2(MathF.Min(290, area.Width - 16), State.Selected is null ? 76 : 124);
            UiRect card;
            // A selected card is pinned to the top-right of the area. A hover card is placed at
            // the body's top centre, and if placement fails the card is skipped and _card stays
            // empty.
            if (State.Selected is not null) card = new(area.X + area.Width - size.X - 8, area.Y + 8, size.X, size.Y);
            else if (!UiLayout.TryPlace(new(selected.Body.Center.X, selected.Body.Y), size, area, []
                , out card)) goto help;
            _card = new(card.X, card.Y, card.Width, card.Height);
            _widgets.Surface(_card, true);
            _widgets.Caption(card.X + 14, card.Y + 10, selected.Name, theme.Text);
            _widgets.Caption(card.X + 14, card.Y + 31, UiStrings.Fill(strings.Health, selected.Health, selected.MaximumHealth), theme.TextMuted);
            _widgets.Bar(new(card.X + 14, card.Y + 55, card.Width - 28, 5), selected.Health, selected.MaximumHealth, theme.Accent);
            // The label reads Following when the camera already targets this unit. A non-null
            // DisabledReason is set when CanFollow rejects the unit.
            if (State.Selected is not null) _widgets.Toggle(new()
            {
                Id = "follow", Label = Camera.Target == selected.Key ? strings.Following : strings.Follow,
                DisabledReason = CameraFollowState.CanFollow(selected, master(), localAlive()) ? null : strings.FollowBlocked,
            }, card.X + 10, card.Y + 70, card.Width - 20);
        }
        help:
        if (ShowHelp)
        {
            var help = HelpBounds; _widgets.Help("inspection", help.Left, help.Top, UiStrings.Current.InspectionHelp);
        }
        // The widgets built this frame supply the Hits and focused action that the next
        // UpdateInput reads.
        _widgets.EndFrame();
    }
}
