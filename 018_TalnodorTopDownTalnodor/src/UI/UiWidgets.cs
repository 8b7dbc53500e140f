/*
 * Draws an immediate-mode SFML interface: every call paints straight into the active game's window
 * and records what it drew for the caller's input handling. Each frame starts with BeginFrame,
 * which stores the UI-space mouse, snapshots last frame's focusable ids for keyboard navigation
 * and clears the hit lists. Widgets register focusable ids, actionable rectangles in Hits and
 * trait-bar regions in TraitBars. EndFrame then draws the one queued tooltip on top of everything
 * else. The theme's Rounded flag switches every widget between soft rounded faces and a chamfered
 * six-point shape. Four shared text labels and one shared rectangle are reused for every
 * measurement and draw.
 */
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
/// Holds per-frame widget state, so BeginFrame, the widget calls and EndFrame must all run on the
/// same instance, in that order.
/// </summary>
public class UiWidgets
{
    /// <summary>
    /// Standard button height; it is also the upper clamp for pager height.
    /// </summary>
    public const float ButtonHeight = 48f;
    /// <summary>
    /// Toggle height; it is also the pager's fallback height and the minimum height at which a
    /// button shows a second detail line.
    /// </summary>
    public const float ToggleHeight = 44f;
    public const float PagerMinimumHeight = 20f;
    public const float ButtonGap = 10f;
    /// <summary>
    /// Height of a trait bar's hit rectangle, measured from the bar's top edge.
    /// </summary>
    public const float TraitBarHeight = 36f;
    /// <summary>
    /// Height of every key cap well, both on buttons and on verb chips.
    /// </summary>
    const float KeyCapHeight = 22f;
    const float TrackHeight = 10f;
    /// <summary>
    /// The track sits this far below the bar's top, which leaves room for the value caption drawn
    /// at y + 2.
    /// </summary>
    const float TrackTop = 22f;

    (FloatRect Anchor, string Text)? _tooltip;
    /// <summary>
    /// The text labels are shared by all widgets: each is moved to the origin to measure, then
    /// placed and drawn, so no widget may rely on a label's previous state.
    /// </summary>
    readonly TextLabel _label;
    readonly TextLabel _sub;
    readonly TextLabel _key;
    readonly TextLabel _small;
    /// <summary>
    /// Mouse position in UI design units, set by BeginFrame and used for every hover test.
    /// </summary>
    Vector2f _mouse;
    readonly WidgetTheme _theme;

    static Game TalnodorGame => Game.ActiveGame;

    /// <summary>
    /// Clears hits, trait bars, focusables and the tooltip partway through a frame, so widgets
    /// drawn before a modal neither receive clicks nor stay in the focus order. Unlike BeginFrame
    /// it keeps _lastFocusable, and the next snapshot contains only what is drawn after this call.
    /// </summary>
    public void BeginModal()
    {
        Hits.Clear();
        TraitBars.Clear();
        _focusable.Clear();
        _tooltip = null;
    }

    /// <summary>
    /// A 30×30 "?" button that only shows a tooltip. Its id gets a "help-" prefix and is added to
    /// the focus order but not to Hits, so FocusedAction returns null while it is focused.
    /// </summary>
    public void Help(string id, float x, float y, string text)
    {
        _focusable.Add("help-" + id);
        // Hot when hovered or keyboard-focused; either one shows the tooltip, and on rounded
        // themes the circle is lit.
        bool hot = new FloatRect(x, y, 30, 30).Contains(_mouse.X, _mouse.Y) || FocusedId == "help-" + id;
        // On rounded themes the outline is accent at alpha 140 only while focused and fully
        // transparent otherwise; other themes always draw a 1px accent ring.
        using var circle = new CircleShape(13.5f)
        {
            Position = new Vector2f(x + 1.5f, y + 1.5f),
            FillColor = _theme.Rounded && hot ? _theme.ButtonHover : _theme.SurfaceRaised,
            OutlineColor = _theme.Rounded ? WidgetTheme.WithAlpha(_theme.Accent, (byte)(FocusedId == "help-" + id ? 140 : 0)) : _theme.Accent,
            OutlineThickness = _theme.Rounded ? 1.5f : 1f
        };
        TalnodorGame.Window.Draw(circle);
        Caption(x + 11, y + 5, "?", _theme.Text);
        if (hot) QueueTooltip(new FloatRect(x, y, 30, 30), text);
    }

    /// <summary>
    /// Queue tooltip text for an anchor. The last call this frame wins; <see cref="EndFrame"/> draws it.
    /// </summary>
    public void QueueTooltip(FloatRect anchor, string text) => _tooltip = (anchor, text);

    /// <summary>
    /// Does nothing when no tooltip was queued this frame. Because it is meant to run after all
    /// widgets, the tooltip is drawn over them.
    /// </summary>
    public void EndFrame()
    {
        if (_tooltip is not (var anchor, var text)) return;
        const float padding = 14f;
        // Example: a UI width of 300 gives a width of 260, so text wraps at 260 − 28 = 232 units.
        // A wide window caps the width at 340.
        float width = Math.Min(340f, TalnodorGame.UiSize.X - 40f); // design units: wrap to the window, not the monitor
        _sub.Value = UiText.Wrap(_sub, text, width - 2 * padding);
        // Resetting the position before reading GlobalBounds makes the measured height independent
        // of where the label was drawn last.
        _sub.Position = new Vector2f(0, 0);
        var textBounds = _sub.GlobalBounds;
        // UiLayout.Tooltip places a box of the wrapped height plus 30 near the anchor, given the
        // current UI size.
        var rect = global::Talnodor.TopDown.UI.UiLayout.Tooltip(
            new global::Talnodor.TopDown.UI.UiRect(anchor.Left, anchor.Top, anchor.Width, anchor.Height),
            new System.Numerics.Vector2(width, textBounds.Height + 2 * 15), new System.Numerics.Vector2(TalnodorGame.UiSize.X, TalnodorGame.UiSize.Y));
        if (_theme.Rounded)
            Face(new FloatRect(rect.X, rect.Y, rect.Width, rect.Height), _theme.SurfaceRaised,
                radius: _theme.TooltipRadius, shadow: true);
        else
        {
            // Non-rounded themes fake a shadow with a translucent black panel offset 3 right and 4
            // down, drawn before the chrome so it sits underneath.
            Panel(rect.X + 3, rect.Y + 4, rect.Width, rect.Height, new Color(0, 0, 0, 100));
            Chrome(new FloatRect(rect.X, rect.Y, rect.Width, rect.Height), _theme.SurfaceRaised, _theme.Accent, _theme.Ribbon);
        }
        // Text is inset 14 units from the left (the padding) and 12 from the top.
        _sub.Position = new Vector2f(rect.X + padding, rect.Y + 12);
        _sub.Color = _theme.Text;
        _sub.Draw();
    }

    /// <summary>
    /// Draws a framed surface with an optional 2px accent underline. A fully transparent accent
    /// skips the underline, which is how Surface and Window suppress it.
    /// </summary>
    public void Chrome(FloatRect r, Color fill, Color accent, bool ribbon)
    {
        if (_theme.Rounded)
        {
            Face(r, fill);
            if (_theme.AccentLine && accent.A > 0)
            {
                // The underline is inset by the corner radius, capped at half the width, so it
                // stays inside the rounded corners.
                float radius = Math.Min(_theme.Radius, r.Width / 2f);
                Panel(r.Left + radius, r.Top + r.Height - 2, Math.Max(0, r.Width - 2 * radius), 2, WidgetTheme.WithAlpha(accent, 150));
            }
            return;
        }
        // The chamfer inset is 22% of the height, at most 12. Example: a 48-high button gives
        // 10.56, so the underline starts 10.56 in from each side.
        float bevel = Math.Min(r.Height * 0.22f, 12f);
        using var shape = new ConvexShape(6);
        UiShapes.Face(shape, r, ribbon, 12f);
        shape.FillColor = fill;
        TalnodorGame.Window.Draw(shape);
        if (_theme.AccentLine && accent.A > 0)
            Panel(r.Left + bevel, r.Top + r.Height - 2, Math.Max(0, r.Width - 2 * bevel), 2, WidgetTheme.WithAlpha(accent, 150));
    }

    /// <summary>
    /// Draw a widget face. <b>Rounded:</b> a rounded shape with an optional <c>ring</c> (otherwise a faint
    /// outline in the fill colour) and an optional drop <c>shadow</c>. Otherwise: the chamfered shape, with
    /// the <c>ring</c> colour drawn as an underline.
    /// </summary>
    public void Face(FloatRect r, Color fill, float? radius = null, Color? ring = null,
        float ringThickness = 1.5f, bool shadow = false)
    {
        // A zero or negative size draws nothing, in both styles.
        if (r.Width <= 0 || r.Height <= 0) return;
        if (!_theme.Rounded)
        {
            // The same bevel formula as Chrome, so underlines line up between both paths.
            float bevel = Math.Min(r.Height * 0.22f, 12f);
            using (var shape = new ConvexShape(6))
            {
                UiShapes.Face(shape, r, _theme.Ribbon, 12f);
                shape.FillColor = fill;
                TalnodorGame.Window.Draw(shape);
                if (ring is { A: > 0 } border)
                    Panel(r.Left + bevel, r.Top + r.Height - 2, Math.Max(0, r.Width - 2 * bevel), 2,
                        WidgetTheme.WithAlpha(border, 150));
            }
            return;
        }
        float corner = radius ?? _theme.Radius;
        // One shape is reused for every shadow pass and the final body, and it is disposed in
        // finally even if a draw throws.
        var body = new ConvexShape();
        try
        {
            if (shadow && _theme.Shadow is { A: > 0 } shadowColor)
            {
                // Four expanded fills, fainter the wider they spread, fake a soft drop shadow.
                foreach ((float spread, float opacity) in new[] { (11f, 0.07f), (7f, 0.11f), (4f, 0.16f), (1.5f, 0.22f) })
                {
                    // Each pass grows by spread on every side, moves 5 units down and widens the
                    // corner by the same spread so the curves stay concentric. With a shadow alpha
                    // of 200 the passes get alphas 14, 22, 32 and 44, widest and faintest first.
                    UiShapes.Rounded(body, new FloatRect(r.Left - spread, r.Top - spread + 5, r.Width + 2f * spread, r.Height + 2f * spread), corner + spread);
                    body.FillColor = WidgetTheme.WithAlpha(shadowColor, (byte)Math.Clamp(shadowColor.A * opacity, 0f, 255f));
                    body.OutlineThickness = 0;
                    TalnodorGame.Window.Draw(body);
                }
            }
            UiShapes.Rounded(body, r, corner);
            body.FillColor = fill;
            // Without a visible ring, the outline is the fill at 35% of its alpha: an opaque fill
            // gives 89. This softens the edge with a 1px line.
            body.OutlineColor = ring is { A: > 0 } stroke ? stroke
                : WidgetTheme.WithAlpha(fill, (byte)(fill.A * 0.35f));
            body.OutlineThickness = ring is { A: > 0 } ? ringThickness : 1f;
            TalnodorGame.Window.Draw(body);
        }
        finally { body.Dispose(); }
    }

    /// <summary>
    /// Eased hover amount (0 to 1) per button id, kept across frames so hover fades in and out
    /// instead of jumping.
    /// </summary>
    readonly Dictionary<string, float> _hover = new();
    /// <summary>
    /// Ids registered this frame, in draw order; BeginFrame turns them into the navigation order.
    /// </summary>
    readonly List<string> _focusable = new();
    /// <summary>
    /// Last frame's complete focus order. MoveFocus uses it because the current frame's list is
    /// only partly filled while widgets are still drawing.
    /// </summary>
    string[] _lastFocusable = [];
    /// <summary>
    /// Rectangles of enabled, clickable widgets for this frame; disabled buttons and arrows are
    /// left out.
    /// </summary>
    public readonly List<(string Id, FloatRect Bounds)> Hits = new();
    public readonly List<TraitBarHit> TraitBars = new();

    /// <summary>
    /// Null means no keyboard focus, so hover alone drives highlighting.
    /// </summary>
    public string FocusedId { get; private set; }
    public void ClearFocus() => FocusedId = null;
    /// <summary>
    /// Steps through last frame's order and wraps around. An unknown or null focus gives index −1,
    /// so +1 lands on the first id and −1 on the second-to-last (length 5: (−1 − 1 + 5) % 5 = 3).
    /// From the first id, −1 wraps to the last.
    /// </summary>
    public void MoveFocus(int direction)
    {
        if (_lastFocusable.Length == 0) return;
        int i = Array.IndexOf(_lastFocusable, FocusedId);
        FocusedId = _lastFocusable[(i + direction + _lastFocusable.Length) % _lastFocusable.Length];
    }

    /// <summary>
    /// Returns the focused id only if it was registered as a hit this frame, so focus on help, info
    /// or trait-bar ids, or on a disabled button, yields no action.
    /// </summary>
    public string FocusedAction
        => Hits.Any(h => h.Id == FocusedId) ? FocusedId : null;

    public UiWidgets(FontAsset regular, FontAsset medium, WidgetTheme theme)
    {
        _theme = theme;
        _label = new TextLabel(medium, 17);
        _sub = new TextLabel(regular, 15);
        _key = new TextLabel(medium, 14);
        _small = new TextLabel(medium, 14);
    }

    public Vector2f Mouse => _mouse;

    /// <summary>
    /// The snapshot must be taken before _focusable is cleared, or keyboard navigation would find
    /// an empty list. The labels are then re-sized for the theme's text sizes at the current UI
    /// scale.
    /// </summary>
    public void BeginFrame(Vector2f mouseUi, float uiScale)
    {
        _mouse = mouseUi;
        _tooltip = null;
        _lastFocusable = _focusable.ToArray();
        _focusable.Clear();
        Hits.Clear();
        TraitBars.Clear();
        UiText.Crisp(_label, _theme.TextSize(17), uiScale);
        UiText.Crisp(_sub, _theme.TextSize(15), uiScale);
        UiText.Crisp(_key, _theme.TextSize(12), uiScale);
        UiText.Crisp(_small, _theme.TextSize(14), uiScale);
    }

    /// <summary>Page buttons with an "n / m" label; hidden entirely for a single page.</summary>
    public void Pager(string id, float x, float y, float w, int page, int pageCount, Color accent, float height = ToggleHeight)
    {
        // Nothing is drawn or registered for zero or one page; the page is clamped into range
        // before use.
        if (pageCount <= 1) return;
        page = Paging.Clamp(page, pageCount);
        // A non-finite height falls back to the toggle height; otherwise the height is held
        // between 20 and 48. Arrows are square but at most a third of the width each. Example: w
        // 120 and h 44 give 40-wide arrows.
        float h = float.IsFinite(height) ? Math.Clamp(height, PagerMinimumHeight, ButtonHeight) : ToggleHeight;
        float arrowWidth = Math.Min(h, w / 3f);
        // Previous is disabled on the first page and next on the last; a disabled arrow gets no
        // hit and no focus.
        Arrow(id + ".previous", new FloatRect(x, y, arrowWidth, h), forward: false, page > 0, accent);
        Arrow(id + ".next", new FloatRect(x + w - arrowWidth, y, arrowWidth, h), forward: true, page < pageCount - 1, accent);
        _small.Value = string.Create(CultureInfo.InvariantCulture, $"{page + 1} / {pageCount}");
        _small.Color = _theme.TextMuted;
        _small.Position = new Vector2f(0, 0);
        var bounds = _small.GlobalBounds;
        // Subtracting bounds.Top cancels the glyph offset inside the text's bounds so it centres
        // vertically. Rounding keeps the text on whole pixels.
        _small.Position = new Vector2f(MathF.Round(x + (w - bounds.Width) / 2f), MathF.Round(y + (h - bounds.Height) / 2f - bounds.Top));
        _small.Draw();
    }

    /// <summary>
    /// Shared rectangle used by Panel, Arrow, TraitBar and VerbChip. Panel does not set rotation or
    /// origin, so anyone who rotates or re-origins it must reset them afterwards.
    /// </summary>
    readonly RectangleShape _rect = new();

    /// <summary>A hit-target rectangle with a left arrow (forward false) or right arrow.</summary>
    void Arrow(string id, FloatRect r, bool forward, bool enabled, Color accent)
    {
        // Only an enabled arrow reacts to the mouse.
        bool hover = enabled && r.Contains(_mouse.X, _mouse.Y);
        Color body = !enabled ? _theme.PagerEnd : hover ? _theme.ButtonHover : _theme.ButtonFill;
        if (_theme.Rounded)
            Face(r, body, radius: System.Math.Min(_theme.Radius, System.Math.Min(r.Width, r.Height) * 0.5f));
        else Chrome(r, body, hover ? accent : _theme.Outline, _theme.Ribbon);
        // The chevron scales with the shorter side. Example: a 40×44 arrow gives size 8, stroke
        // max(2, 2.72) = 2.72 and arm length 12. The centre is shifted half a size toward the
        // pointing direction.
        float size = Math.Min(r.Width, r.Height) * 0.20f;
        float thickness = Math.Max(2f, size * 0.34f);
        var center = new Vector2f(r.Left + r.Width / 2f + (forward ? size * 0.5f : -size * 0.5f), r.Top + r.Height / 2f);
        _rect.Size = new Vector2f(size * 1.5f, thickness);
        // The origin at the bar's right-middle makes both arms pivot on the chevron tip at the
        // centre. Rotations of ±42° then form the point, mirrored to 138° and 222° for a left
        // arrow.
        _rect.Origin = new Vector2f(size * 1.5f, thickness / 2f);
        _rect.FillColor = enabled ? _theme.Text : _theme.TextDisabled;
        _rect.OutlineThickness = 0;
        foreach (float tilt in new[] { 42, -42 })
        {
            _rect.Position = center;
            _rect.Rotation = forward ? tilt : 180 - tilt;
            TalnodorGame.Window.Draw(_rect);
        }
        // Undo the rotation and origin so the next Panel call draws an axis-aligned rectangle at
        // its given position.
        _rect.Rotation = 0;
        _rect.Origin = new Vector2f(0, 0);
        if (!enabled) return;
        _focusable.Add(id);
        Hits.Add((id, r));
    }

    public void Button(UiButton button, float x, float y, float w, Color accent)
        => DrawButton(button, x, y, w, ButtonHeight, accent);

    public void Toggle(UiButton button, float x, float y, float w, Color accent)
        => DrawButton(button, x, y, w, ToggleHeight, accent);

    /// <summary>
    /// Plain rectangle. A null outline means zero outline thickness, not a transparent 1px line.
    /// </summary>
    public void Panel(float x, float y, float w, float h, Color fill, Color? outline = null, float thickness = 1f)
    {
        _rect.Size = new Vector2f(w, h);
        _rect.Position = new Vector2f(x, y);
        _rect.FillColor = fill;
        _rect.OutlineColor = outline ?? Color.Transparent;
        _rect.OutlineThickness = outline is null ? 0 : thickness;
        Game.ActiveGame.Window.Draw(_rect);
    }

    /// <summary>Small muted caption; returns its width.</summary>
    public float Caption(float x, float y, string text, Color color)
    {
        _small.Value = text;
        _small.Color = color;
        _small.Position = new Vector2f(x, y);
        _small.Draw();
        _small.Position = new Vector2f(0, 0);
        return _small.GlobalBounds.Width;
    }

    /// <summary>A small rounded badge with text. Returns its width.</summary>
    public float Pill(float x, float y, string text, Color fill, Color textColor)
    {
        _small.Value = text;
        _small.Position = new Vector2f(0, 0);
        float w = _small.GlobalBounds.Width + 18;
        if (_theme.Rounded) Face(new FloatRect(x, y, w, 22), fill, radius: 11f);
        else Panel(x, y, w, 22, fill);
        _small.Color = textColor;
        _small.Position = new Vector2f(x + 9, y + 4);
        _small.Draw();
        return w;
    }

    /// <summary>
    /// A trait meter with a soft cap rendered as barbed wire. <paramref name="step"/> is the tick spacing.
    /// </summary>
    public void TraitBar(string id, float x, float y, float w, int value, int cap, int step,
        Color accent, bool focused)
    {
        _focusable.Add(id);
        // Once any widget holds keyboard focus, the caller's focused flag is ignored and only an
        // id match counts.
        focused = FocusedId is null ? focused : FocusedId == id;
        var track = new FloatRect(x, y + TrackTop, w, TrackHeight);
        var hit = new FloatRect(x - 6, y, w + 12, TraitBarHeight);
        bool hot = hit.Contains(_mouse.X, _mouse.Y);
        // Value and cap are percentages clamped to 0–100. Example: x 100, w 200, value 35, cap 60
        // give valueX 170 and capX 220.
        float capX = x + w * Math.Clamp(cap, 0, 100) / 100f;
        float valueX = x + w * Math.Clamp(value, 0, 100) / 100f;

        // A plain dark well: the fill alone carries position, so it reads as a value and not a gauge.
        Panel(track.Left, track.Top, track.Width, track.Height, _theme.SurfaceRaised,
            focused ? accent : _theme.Outline);
        // A cap of 100 or more draws no locked region, no cap marker and no cap caption.
        if (cap < 100)
        {
            // The locked region beyond the cap is dim, and barbed wire marks exactly where it begins.
            Panel(capX, track.Top, x + w - capX, track.Height, new Color(8, 10, 14, 200));
            // Slanted 2-wide stripes every 7 units, starting 3 past the cap and stopping 2 before
            // the track end, form the barbed wire. Rotation is reset after each stripe for later
            // Panel calls.
            for (float r = capX + 3; r < x + w - 2; r += 7)
            {
                _rect.Size = new Vector2f(2, track.Height + 2);
                _rect.Position = new Vector2f(r, track.Top - 1);
                _rect.Rotation = 28;
                _rect.FillColor = new Color(70, 80, 96, 150);
                _rect.OutlineThickness = 0;
                Game.ActiveGame.Window.Draw(_rect);
                _rect.Rotation = 0;
            }
        }
        // A value of zero or less draws no fill.
        if (valueX > x)
            Panel(x, track.Top, valueX - x, track.Height, accent);
        // Ticks at each step, darker where the fill has passed them.
        int stepSize = Math.Max(1, step);
        for (int tick = stepSize; tick < 100; tick += stepSize)
        {
            float tickX = x + w * tick / 100f;
            Panel(tickX, track.Top + 2, 1, track.Height - 4, tick <= value
                ? new Color(0, 0, 0, 70) : new Color(160, 176, 200, 60));
        }
        if (cap < 100)
        {
            // The cap caption starts 4 right of the marker but is pulled left so it never runs
            // past the track's right end.
            Panel(capX - 1, track.Top - 5, 2, track.Height + 10, _theme.Attention);
            string capText = UiStrings.Fill(UiStrings.Current.TraitCap, new object[] { cap });
            _small.Value = capText;
            _small.Position = new Vector2f(0, 0);
            float capWidth = _small.GlobalBounds.Width;
            Caption(Math.Min(capX + 4, x + w - capWidth), y + TrackTop + TrackHeight + 2, capText, _theme.Attention);
        }
        // The thumb sits centred on the number, so the eye lands where the value reads.
        Panel(valueX - 5, track.Top - 4, 10, track.Height + 8,
            hot || focused ? _theme.Text : new Color(210, 218, 230), accent, focused ? 2f : 1f);
        // Zero and negative values both read "+0 %".
        string valueText = value > 0 ? $"+{value} %" : "+0 %";
        _small.Value = valueText;
        _small.Position = new Vector2f(0, 0);
        float valueWidth = _small.GlobalBounds.Width;
        // The value caption is centred over the thumb, then clamped so it overhangs either end of
        // the track by at most 4 units.
        float labelX = Math.Clamp(valueX - valueWidth / 2f, x - 4, x + w - valueWidth + 4);
        Caption(labelX, y + 2, valueText, value > 0 ? _theme.Text : _theme.TextMuted);
        TraitBars.Add(new TraitBarHit(id, track, hit));
    }

    /// <summary>A measured score against its minimum threshold.</summary>
    public void Meter(float x, float y, float w, float h, float valuePercent, int minimumPercent, bool met)
    {
        Color accent = met ? _theme.Success : _theme.Attention;
        Panel(x, y, w, h, _theme.SurfaceRaised, _theme.Outline);
        float fill = w * Math.Clamp(valuePercent, 0f, 100f) / 100f;
        if (fill > 0) Panel(x, y, fill, h, WidgetTheme.WithAlpha(accent, 210));
        float tickX = x + w * Math.Clamp(minimumPercent, 0, 100) / 100f;
        // The threshold marker is 3 wide and sticks out 6 above and below the bar.
        Panel(tickX - 1.5f, y - 6, 3, h + 12, accent);
        string label = UiStrings.Fill(UiStrings.Current.MeterMinimum, new object[] { minimumPercent });
        _small.Value = label;
        _small.Position = new Vector2f(0, 0);
        float labelWidth = _small.GlobalBounds.Width;
        // The label is centred under the threshold marker and clamped to stay within the bar's
        // width.
        Caption(Math.Clamp(tickX - labelWidth / 2f, x, x + w - labelWidth), y + h + 24, label, accent);
    }

    /// <summary>
    /// Three markers at thirds of the width. A marker lights with accent once value / 100 reaches
    /// its third, but one beyond the cap is always drawn disabled. Example: value 70, cap 50 lights
    /// the first marker; the second is disabled even though 0.7 ≥ 2/3. A non-finite value unlocks
    /// none.
    /// </summary>
    void DrawMilestones(float x, float y, float w, float h, float value, int cap, Color accent, bool labels)
    {
        for (int step = 1; step <= 3; step++)
        {
            float position = step / 3f, tickX = x + w * position;
            bool unlocked = float.IsFinite(value) && value / 100f >= step / 3f;
            Color color = cap / 100f < position ? _theme.TextDisabled : unlocked ? accent : _theme.TextMuted;
            Panel(tickX - 2, y - 5, 4, h + 10, color);
            Panel(tickX - 4, y - 7, 8, 3, color);
            // The last label is shifted 25 left instead of 10 so "3/3" does not spill past the
            // right end.
            if (labels) Caption(tickX - (step == 3 ? 25 : 10), y + h + 6, $"{step}/3", color);
        }
    }

    /// <summary>A compact inline action, e.g. "?" or "+".</summary>
    public void MiniButton(string id, float x, float y, float w, float h, string text, bool enabled = true)
        => DrawButton(new UiButton { Id = id, Label = text, DisabledReason = enabled ? null : UiStrings.Current.Unavailable }, x, y, w, h, _theme.Accent);

    /// <summary>Measured width of a <see cref="VerbChip"/> for this frame's text.</summary>
    public float MeasureVerbChip(string keyCap, string label)
    {
        _key.Value = keyCap;
        _key.Position = new Vector2f(0, 0);
        _sub.Value = label;
        _sub.Position = new Vector2f(0, 0);
        return _key.GlobalBounds.Width + 14 + 6 + _sub.GlobalBounds.Width;
    }

    public const float VerbChipHeight = 26f;
    /// <summary>
    /// A verb: key cap at left plus a plain label, no box. <paramref name="id"/> null = purely
    /// informational (still shows the key, not focusable, never a hit target).
    /// </summary>
    public void VerbChip(string id, float x, float y, string keyCap, string label, bool enabled = true)
    {
        _key.Value = keyCap;
        _key.Position = new Vector2f(0, 0);
        float keyWidth = _key.GlobalBounds.Width + 14;
        _sub.Value = label;
        _sub.Position = new Vector2f(0, 0);
        float textWidth = _sub.GlobalBounds.Width;
        float width = keyWidth + 6 + textWidth;
        if (id is not null) _focusable.Add(id);
        bool actionable = enabled && id is not null;
        bool hot = actionable && (FocusedId == id || new FloatRect(x, y, width, VerbChipHeight).Contains(_mouse.X, _mouse.Y));
        if (_theme.Rounded)
            Face(new FloatRect(x, y + 2, keyWidth, KeyCapHeight), hot ? _theme.ButtonHover : _theme.KeyWell,
                radius: _theme.BadgeRadius, ring: FocusedId == id ? WidgetTheme.WithAlpha(_theme.Accent, 140) : null);
        else
        {
            _rect.Size = new Vector2f(keyWidth, KeyCapHeight);
            _rect.Position = new Vector2f(x, y + 2);
            _rect.FillColor = hot ? _theme.ButtonHover : _theme.KeyWell;
            _rect.OutlineColor = enabled ? _theme.Accent : _theme.TextDisabled;
            _rect.OutlineThickness = 1;
            Game.ActiveGame.Window.Draw(_rect);
        }
        _key.Color = !enabled ? _theme.TextDisabled : _theme.Rounded ? _theme.Text : _theme.Accent;
        _key.Position = new Vector2f(x + 7, y + 5);
        _key.Draw();
        _sub.Color = !enabled ? _theme.TextDisabled : hot ? _theme.Text : _theme.TextMuted;
        _sub.Position = new Vector2f(x + keyWidth + 6, y + 5);
        _sub.Draw();
        // Only an enabled chip with an id gets a hit rectangle, 26 high and covering both cap and
        // label.
        if (actionable) Hits.Add((id, new FloatRect(x, y, width, VerbChipHeight)));
    }

    public void Button(UiButton button, float x, float y, float w)
        => Button(button, x, y, w, _theme.Accent);

    public void Toggle(UiButton button, float x, float y, float w)
        => Toggle(button, x, y, w, _theme.Accent);

    /// <summary>A pill stuck to the right edge; returns its width.</summary>
    public float PillRight(float rightX, float y, string text, Color fill, Color textColor)
    {
        _small.Value = text;
        _small.Position = new Vector2f(0, 0);
        float width = _small.GlobalBounds.Width + 18;
        return Pill(rightX - width, y, text, fill, textColor);
    }

    /// <summary>
    /// Shared body for Button, Toggle and MiniButton. It eases the hover amount, draws the face for
    /// the theme, queues tooltips, lays out label, detail and key cap, and records a hit only when
    /// enabled. A disabled button is still focusable, so its reason can be read by keyboard.
    /// </summary>
    protected void DrawButton(UiButton button, float x, float y, float w, float h, Color accent)
    {
        bool enabled = button.Enabled;
        bool hovered = new FloatRect(x, y, w, h).Contains(_mouse.X, _mouse.Y);
        bool primary = enabled && (button.Primary || button.Selected);
        float target = hovered || FocusedId == button.Id ? 1f : 0f;
        float hover = _hover.GetValueOrDefault(button.Id);
        // Exponential approach at rate 18 per second, with the frame time clamped to 0.1s so a
        // stall moves it at most about 83%. At 60 fps the factor is 1 − e^−0.3 ≈ 0.26, so hover
        // rises from 0 to about 0.26 after one frame.
        hover += (target - hover) * (1f - MathF.Exp(-18f * Math.Clamp(TalnodorGame.DeltaSeconds, 0f, 0.1f)));
        _hover[button.Id] = hover;

        if (_theme.Rounded)
        {
            // Rounded buttons carry the primary, danger and selected states in their fill.
            bool strong = enabled && button.Primary;
            // Fill priority: disabled, then danger, then primary, then selected (plain fill
            // blended 18% toward accent), then plain. Enabled fills blend toward the matching
            // hover colour by the eased hover amount.
            Color rest = !enabled ? _theme.ButtonDisabled : button.Danger ? _theme.ButtonDanger
                : strong ? _theme.ButtonPrimary : button.Selected ? WidgetTheme.Blend(_theme.ButtonFill, accent, 0.18f) : _theme.ButtonFill;
            Color rim = button.Danger ? _theme.ButtonDangerHover : strong ? _theme.ButtonPrimaryHover : _theme.ButtonHover;
            // A focus ring (accent at alpha 140) takes precedence over the stronger selected ring
            // (alpha 210).
            Face(new FloatRect(x, y, w, h), enabled ? WidgetTheme.Blend(rest, rim, hover) : rest,
                ring: FocusedId == button.Id ? WidgetTheme.WithAlpha(accent, 140)
                    : enabled && button.Selected ? WidgetTheme.WithAlpha(accent, 210) : null);
        }
        else
        {
            // On the chamfered style, selected counts as primary. The underline turns accent once
            // hover passes 0.05, so it lights early in the fade-in.
            Color fill = !enabled ? _theme.ButtonDisabled
                : primary ? _theme.ButtonPrimary : _theme.ButtonFill;
            fill = WidgetTheme.Blend(fill, _theme.ButtonHover, hover);
            Chrome(new FloatRect(x, y, w, h), fill,
                primary || hover > 0.05f ? accent : _theme.Outline, _theme.Ribbon);
            // Keyboard focus = a slim accent underline.
            if (FocusedId == button.Id) Panel(x + 12, y + h - 3, w - 24, 2, accent);
        }
        _focusable.Add(button.Id);
        if ((hovered || FocusedId == button.Id) && button.DisabledReason != null)
            QueueTooltip(new FloatRect(x, y, w, h), button.DisabledReason);
        // A key cap reserves its text width plus 30 on the right. Narrow buttons under 80 get a
        // 6-unit inset instead of 16. Example: w 200 with no cap leaves 168 for text.
        _key.Value = button.KeyCap ?? string.Empty;
        _key.Position = new Vector2f(0, 0);
        float capWidth = button.KeyCap is null ? 0 : _key.GlobalBounds.Width + 30;
        float inset = w < 80 ? 6 : 16;
        float maxTextWidth = Math.Max(0, w - 2 * inset - capWidth);
        float textX = x + inset;
        // A disabled reason replaces the sub-label as the detail text.
        string detail = button.DisabledReason ?? button.SubLabel;
        _label.Value = UiText.Ellipsize(_label, button.Label, maxTextWidth);
        // When the label had to be shortened, hovering or focusing shows the full label, plus the
        // detail on a second line. It is queued after the disabled-reason tooltip, so it replaces
        // that one.
        if (_label.Value != button.Label && (hovered || FocusedId == button.Id))
            QueueTooltip(new FloatRect(x, y, w, h), button.Label + (detail == null ? "" : "\n" + detail));
        _label.Color = enabled ? _theme.Text : _theme.TextDisabled;
        // Two lines only fit at toggle height or taller. Shorter buttons, and those without
        // detail, centre the label assuming a line about 20 units high.
        if (detail is not null && h >= ToggleHeight)
        {
            _label.Position = new Vector2f(textX, y + 6);
            _label.Draw();
            _sub.Value = UiText.Ellipsize(_sub, detail, maxTextWidth);
            // A shortened detail overrides the earlier tooltips, but only on mouse hover, not on
            // keyboard focus.
            if (detail != _sub.Value && hovered) QueueTooltip(new FloatRect(x, y, w, h), detail);
            _sub.Color = enabled ? _theme.TextMuted : _theme.TextDisabled;
            _sub.Position = new Vector2f(textX, y + h - 20);
            _sub.Draw();
        }
        else
        {
            _label.Position = new Vector2f(textX, y + (h - 20) / 2f);
            _label.Draw();
        }
        if (button.KeyCap is { } capText)
            DrawKeyCap(x + w, y + (h - KeyCapHeight) / 2f, capText, enabled, accent);
        if (enabled) Hits.Add((button.Id, new FloatRect(x, y, w, h)));
    }

    /// <summary>The key cap drawn on the right of an action.</summary>
    void DrawKeyCap(float rightX, float y, string text, bool enabled, Color accent)
    {
        _key.Value = text;
        _key.Position = new Vector2f(0, 0);
        float width = _key.GlobalBounds.Width + 14;
        if (_theme.Rounded)
            Face(new FloatRect(rightX - width - 10, y, width, KeyCapHeight), _theme.KeyWell,
                radius: _theme.BadgeRadius);
        else Panel(rightX - width - 10, y, width, KeyCapHeight, _theme.KeyWell,
            enabled ? accent : _theme.TextDisabled);
        _key.Color = !enabled ? _theme.TextDisabled : _theme.Rounded ? _theme.TextMuted : accent;
        _key.Position = new Vector2f(rightX - width - 3, y + 4);
        _key.Draw();
    }

    /// <summary>A grouping surface (card) — a muted band, optionally raised.</summary>
    public void Surface(FloatRect bounds, bool raised = false)
        => Chrome(bounds, raised ? _theme.SurfaceRaised : _theme.Surface, Color.Transparent, _theme.Ribbon);

    /// <summary>The theme these widgets draw with.</summary>
    public WidgetTheme Theme => _theme;


    /// <summary>
    /// A centered window with its title on the header strip; the rest is left to the caller.
    /// Rounded themes draw it with a drop shadow, the others with <see cref="Chrome"/>.
    /// </summary>
    public UiWindowLayout Window(string title, float width, float height, float footerHeight = ToggleHeight)
    {
        var layout = UiWindowLayout.Centered(new System.Numerics.Vector2(TalnodorGame.UiSize.X, TalnodorGame.UiSize.Y),
            new System.Numerics.Vector2(width, height), footerHeight);
        var bounds = layout.Bounds;
        Color fill = WidgetTheme.WithAlpha(_theme.Surface, _theme.WindowAlpha);
        if (_theme.Rounded)
            Face(new FloatRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), fill,
                radius: _theme.WindowRadius, shadow: true);
        else
            Chrome(new FloatRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), fill, Color.Transparent, _theme.Ribbon);
        _label.Value = UiText.Ellipsize(_label, title, layout.Header.Width);
        _label.Color = _theme.Text;
        _label.Position = new Vector2f(layout.Header.X, layout.Header.Y);
        _label.Draw();
        return layout;
    }

    /// <summary>
    /// Invisible hover or focus region that only shows a tooltip. When focused it draws an accent
    /// underline inset 8 on each side. It is focusable, but not a hit.
    /// </summary>
    public void Information(string id, FloatRect region, string description)
    {
        string target = "info-" + id;
        _focusable.Add(target);
        if (FocusedId == target) Panel(region.Left + 8, region.Top + region.Height - 2,
            Math.Max(0, region.Width - 16), 2, _theme.Accent);
        if (region.Contains(_mouse.X, _mouse.Y) || FocusedId == target) QueueTooltip(region, description);
    }

    /// <summary>
    /// The fill width is the bounds width times UiLayout.Fraction of value over maximum.
    /// </summary>
    public void Bar(FloatRect bounds, float value, float maximum, Color fill)
    {
        float fillWidth = bounds.Width * UiLayout.Fraction(value, maximum);
        if (_theme.Rounded)
        {
            Face(bounds, _theme.Well ?? _theme.SurfaceRaised, radius: bounds.Height / 2f);
            if (fillWidth > 0)
            {
                // Clamp the fill to at least the bar's own height so a near-zero
                // fraction still reads as a pill, not a sliver dot.
                var filled = new FloatRect(bounds.Left, bounds.Top, System.Math.Max(fillWidth, System.Math.Min(bounds.Height, bounds.Width)), bounds.Height);
                Face(filled, fill, radius: bounds.Height / 2f);
            }
            return;
        }
        Panel(bounds.Left, bounds.Top, bounds.Width, bounds.Height, _theme.SurfaceRaised);
        if (fillWidth > 0) Panel(bounds.Left, bounds.Top, fillWidth, bounds.Height, fill);
    }

    /// <summary>
    /// A surface strip with the title at left, the value right-aligned in accent, a help button
    /// just left of the value and an optional thin progress bar along the bottom.
    /// </summary>
    public void StatusStrip(string id, FloatRect bounds, string title, string value, string description, float fraction, Color accent, bool showProgress = true)
    {
        Surface(bounds);
        _label.Value = value;
        _label.Position = new Vector2f(0, 0);
        // The value is measured first: 16 units of right margin plus 24 units of gap leave
        // valueLeft. The title gets what remains minus a further 60, and at least zero.
        float valueWidth = _label.GlobalBounds.Width, right = bounds.Left + bounds.Width - 16;
        float valueLeft = right - valueWidth - 24;
        _label.Value = UiText.Ellipsize(_label, title, System.Math.Max(0, valueLeft - bounds.Left - 60));
        _label.Color = _theme.Text;
        _label.Position = new Vector2f(bounds.Left + 16, bounds.Top + 12);
        _label.Draw();
        _label.Value = value;
        _label.Color = accent;
        _label.Position = new Vector2f(right - valueWidth, bounds.Top + 12);
        _label.Draw();
        // The help button sits 30 units left of the value's reserved area, so the space it
        // occupies comes out of the 60-unit margin kept from the title.
        Help(id, valueLeft - 30, bounds.Top + 6, description);
        // A 4-high bar, inset 16 on each side and 9 above the bottom edge, shows fraction against
        // a maximum of 1.
        if (showProgress) Bar(new FloatRect(bounds.Left + 16, bounds.Top + bounds.Height - 9, bounds.Width - 32, 4), fraction, 1f, accent);
    }
}
