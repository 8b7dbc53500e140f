using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.UI;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

using Game = TalvoVia.Game;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>The activation area of one trait-bar track.</summary>
public readonly record struct TraitBarHit(string Id, FloatRect Track, FloatRect Slider);

/// <summary>A labeled, clickable modal button.</summary>
public sealed class UiButton
{
    public string Id = string.Empty;
    public string Label = string.Empty;
    public string? SubLabel;
    public string? KeyCap;
    public bool Enabled = true;
    /// <summary>Highlighted as the modal's chief action.</summary>
    public bool Primary;
    /// <summary>Shows the button as engaged.</summary>
    public bool Selected;
    /// <summary>Why the button is disabled; shown as a tooltip when hovered.</summary>
    public string? DisabledReason;
}

/// <summary>Draws modal widgets and records their activation bounds.</summary>
public class UiWidgets
{
    public const float ButtonHeight = 48f;
    public const float ToggleHeight = 44f;
    public const float ButtonGap = 10f;
    public const float TraitBarHeight = 36f;

	private static TalvoVia.Game TalnodorGame => Game.ActiveGame;

    public const float VerbChipHeight = 26f;

    private const float KeyCapHeight = 22f;
    private const float TrackHeight = 10f;
    private const float TrackTop = 22f;

    private (FloatRect Anchor, string Text)? _tooltip;
    private readonly TextLabel _label;
    private readonly TextLabel _sub;
    private readonly TextLabel _key;
    private readonly TextLabel _small;

    private readonly Dictionary<string, float> _hover = new();

	/// <summary>The widget the keyboard or controller is driving; null until
	/// focus is first moved, so the modal opens without a focus ring.</summary>
	public string? FocusedId { get; private set; }
	private readonly List<string> _focusable = new();
	private string[] _lastFocusable = Array.Empty<string>();

	/// <summary>
	/// Only clears what was gathered. Unlike BeginFrame, it does not snapshot the focus list, so
	/// focus cycling keeps the previous frame's order.
	/// </summary>
	public void BeginModal() {
		Hits.Clear();
		TraitBars.Clear();
		_focusable.Clear();
		_tooltip = null;
	}

	public void ClearFocus() => FocusedId = null;

	/// <summary>
	/// If FocusedId is null or not in the list, IndexOf returns -1. Moving +1 then lands on the
	/// first widget and moving -1 on the one before the last; with 5 ids, (-1 - 1 + 5) % 5 = 3.
	/// Adding the length keeps the left operand of % non-negative for a direction of -1.
	/// </summary>
	public void MoveFocus(int direction) {
		if (_lastFocusable.Length == 0) return;
		int index = Array.IndexOf(_lastFocusable, FocusedId);
		FocusedId = _lastFocusable[(index + direction + _lastFocusable.Length) % _lastFocusable.Length];
	}

	/// <summary>
	/// Yields the focused id only when it was recorded as a hit this frame. Disabled buttons,
	/// disabled verb chips, help buttons, info regions and trait bars can hold focus but are never
	/// returned here.
	/// </summary>
	public string? FocusedAction => Hits.Any(h => h.Id == FocusedId) ? FocusedId : null;

	/// <summary>Draws a focusable information button beside some text; its
	/// description appears as a hover tooltip, and the button also takes
	/// keyboard focus, which reveals the tooltip too.</summary>
	public void Help(string id, float x, float y, string text) {
		_focusable.Add("help-" + id);
		using var ring = new CircleShape(13.5f) {
			Position = new Vector2f(x + 1.5f, y + 1.5f),
			FillColor = _theme.SurfaceRaised,
			OutlineColor = _theme.Accent,
			OutlineThickness = 1
		};
		TalnodorGame.Window.Draw(ring);
		Caption(x + 11f, y + 5f, "?", _theme.Text);
		if (new FloatRect(x, y, 30f, 30f).Contains(_mouse.X, _mouse.Y) || FocusedId == "help-" + id)
			QueueTooltip(new FloatRect(x, y, 30f, 30f), text);
	}

	/// <summary>Queues a tooltip beside a control, drawn at the end of the frame.</summary>
	public void QueueTooltip(FloatRect anchor, string text) => _tooltip = (anchor, text);

	public void EndFrame() {
		if (_tooltip is not { } tooltip) return;
		const float ttMaxWidth = 340;
		// The tooltip is at most 340 wide and stays 40 narrower than the UI on small screens. The
		// text wraps inside 14 of padding on each side.
		var width = Math.Min(ttMaxWidth, TalnodorGame.UiSize.X - 40);
        _sub.Value = UiText.Wrap(_sub, tooltip.Text, width - (14 * 2));
        _sub.Position = default;
        var textBounds = _sub.GlobalBounds;

		UiRect bounds = UiLayout.Tooltip(new UiRect(tooltip.Anchor.Left, tooltip.Anchor.Top, tooltip.Anchor.Width, tooltip.Anchor.Height), new System.Numerics.Vector2(width, textBounds.Height + 30), new System.Numerics.Vector2(TalnodorGame.UiSize.X, TalnodorGame.UiSize.Y));
		// The shadow is drawn first, offset by (3, 4), so the chrome covers it except at the
		// bottom-right.
		Panel(bounds.X + 3f, bounds.Y + 4f, bounds.Width, bounds.Height, new Color(0, 0, 0, 100), null, 0);
		Chrome(new FloatRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), _theme.SurfaceRaised, _theme.Accent, _theme.Ribbon);
		_sub.Position = new Vector2f(bounds.X + 14f, bounds.Y + 12f);
		_sub.Color = _theme.Text;
		_sub.Draw();
	}

	/// <summary>Draws a cut-corner surface filled with <paramref name="fill"/>,
	/// with an accent line along its bottom edge when the accent is visible.</summary>
	public void Chrome(FloatRect r, Color fill, Color accent, bool ribbon)
	{
		// The inset is 22% of the height, capped at 12. A 48-high button gets 10.56; anything 55
		// or more high gets 12.
		float clip = Math.Min(r.Height * 0.22f, 12f);
        using var cut = new ConvexShape(6);
        UiShapes.Face(cut, r, ribbon, 12f);
        cut.FillColor = fill;
        TalnodorGame.Window.Draw(cut);
		if(accent.A > 0)
			Panel(r.Left + clip, r.Top + r.Height - 2, Math.Max(0, r.Width - 2 * clip), 2, WidgetTheme.WithAlpha(accent, 150));

	}

    private readonly RectangleShape _rect = new();

    /// <summary>Every clickable zone drawn this frame.</summary>
    public readonly List<(string Id, FloatRect Bounds)> Hits = new();

    /// <summary>Draggable trait-bar tracks recorded this frame.</summary>
    public readonly List<TraitBarHit> TraitBars = new();
    private Vector2f _mouse;
    private readonly WidgetTheme _theme;

    public UiWidgets(FontAsset regular, FontAsset medium, WidgetTheme theme)
    {
        _theme = theme;
    	_label = new(medium, 17);
    	_sub = new(regular, 15);
    	_key = new(medium, 14);
    	_small = new(medium, 14);
    }

    public Vector2f Mouse => _mouse;

	/// <summary>Starts a frame: records the mouse position, resets the hit
	/// zones and tooltip and rescales the text.</summary>
	public void BeginFrame(Vector2f mouseUi, float uiScale)
	{
		// Order matters here: the snapshot must be taken before _focusable is cleared, or the
		// focus list would always be empty.
		_mouse = mouseUi;
		_tooltip = null;
		_lastFocusable = _focusable.ToArray();
		_focusable.Clear();
		Hits.Clear();
		TraitBars.Clear();
		UiText.Crisp(_label, 17, uiScale);
		UiText.Crisp(_sub, 15, uiScale);
		UiText.Crisp(_key, 12, uiScale);
		UiText.Crisp(_small, 14, uiScale);
	}

	/// <summary>A plain surface occupying <paramref name="bounds"/>, optionally raised.</summary>
	public void Surface(FloatRect bounds, bool raised = false)
		=> Chrome(bounds, raised ? _theme.SurfaceRaised : _theme.Surface, Color.Transparent, _theme.Ribbon);

	/// <summary>Draws a centered modal window with its title and returns its layout.</summary>
	public UiWindowLayout Window(string title, float width, float height, float footerHeight = 44f)
	{
		var layout = UiWindowLayout.Centered(new System.Numerics.Vector2(TalnodorGame.UiSize.X, TalnodorGame.UiSize.Y), new System.Numerics.Vector2(width, height), footerHeight);
		UiRect bounds = layout.Bounds;
		Chrome(new FloatRect(bounds.X, bounds.Y, bounds.Width, bounds.Height), WidgetTheme.WithAlpha(_theme.Surface, 255), Color.Transparent, _theme.Ribbon);
		_label.Value = UiText.Ellipsize(_label, title, layout.Header.Width);
		_label.Color = _theme.Text;
		_label.Position = new Vector2f(layout.Header.X, layout.Header.Y);
		_label.Draw();
		return layout;
	}

	/// <summary>Makes a region focusable and shows its description as a tooltip
	/// when hovered or focused; focus is marked by an accent underline.</summary>
	public void Information(string id, FloatRect region, string description)
	{
		string focusId = "info-" + id;
		_focusable.Add(focusId);
		if (FocusedId == focusId)
			Panel(region.Left + 8, region.Top + region.Height - 2, Math.Max(0, region.Width - 16), 2, _theme.Accent);
		if (region.Contains(_mouse.X, _mouse.Y) || FocusedId == focusId)
			QueueTooltip(region, description);
	}

	/// <summary>Draws a progress bar, filled left to right in <paramref name="fill"/>
	/// over a raised base.</summary>
	public void Bar(FloatRect bounds, float value, float maximum, Color fill) {
		Panel(bounds.Left, bounds.Top, bounds.Width, bounds.Height, _theme.SurfaceRaised, null);
		float fraction = bounds.Width * UiLayout.Fraction(value, maximum);
		if (fraction > 0) Panel(bounds.Left, bounds.Top, fraction, bounds.Height, fill);
	}

	/// <summary>One status readout as a strip: the title and its value above a
	/// progress bar, the value flush right, with a help button whose tooltip
	/// holds the description.</summary>
	public void StatusStrip(string id, FloatRect bounds, string title, string value, string description, float fraction, Color accent, bool showProgress = true) {
		Surface(bounds);
		_label.Value = value;
		_label.Position = default;
		// Position is reset before reading GlobalBounds so the measured width does not depend on
		// where the label was last drawn. The same pattern recurs wherever text is measured.
		float valueWidth = _label.GlobalBounds.Width;
		float right = bounds.Left + bounds.Width - 16f;
		float valueLeft = right - valueWidth;
		// Space for the title is what remains left of the value, minus the help button's 30, a 24
		// gap and a further margin. It never goes below 0.
		float maxTitleWidth = Math.Max(0, valueLeft - 24f - bounds.Left - 60f);
		_label.Value = UiText.Ellipsize(_label, title, maxTitleWidth);
		_label.Color = _theme.Text;
		_label.Position = new Vector2f(bounds.Left + 16f, bounds.Top + 12f);
		_label.Draw();
		_label.Value = value;
		_label.Color = accent;
		_label.Position = new Vector2f(valueLeft, bounds.Top + 12f);
		_label.Draw();
		// The help button sits directly left of the value text, separated by a 24 gap.
		Help(id, valueLeft - 24f - 30f, bounds.Top + 6f, description);
		if (showProgress) Bar(new FloatRect(bounds.Left + 16f, bounds.Top + bounds.Height - 9f, bounds.Width - 32f, 4f), fraction, 1f, accent);
	}

	/// <summary>Draws a meter filled to <paramref name="valuePercent"/> with a
	/// marker and caption at the minimum; it takes the success color once the
	/// minimum is met and the attention color before.</summary>
	public void Meter(float x, float y, float w, float h, float valuePercent, int minimumPercent, bool met)
	{
		Color color = met ? _theme.Success : _theme.Attention;
		Panel(x, y, w, h, _theme.SurfaceRaised, _theme.Outline);
		float filled = w * Math.Clamp(valuePercent, 0f, 100f) / 100f;
		if (filled > 0)
			Panel(x, y, filled, h, WidgetTheme.WithAlpha(color, 210));
		float minimumX = x + (w * Math.Clamp(minimumPercent, 0, 100) / 100f);
		Panel(minimumX - 1.5f, y - 6, 3, h + 12, color);
		string minimumText = $"min {minimumPercent} %";
		_small.Value = minimumText;
		_small.Position = default;
		float textWidth = _small.GlobalBounds.Width;
		// The minimum caption is centered under its marker but kept within the meter's width.
		Caption(Math.Clamp(minimumX - (textWidth / 2), x, x + w - textWidth), y + h + 24, minimumText, color);
	}

	/// <summary>Markers at each third of a bar: those the value has reached take
	/// the accent, those beyond the cap are disabled and the rest stay muted.</summary>
	private void DrawMilestones(float x, float y, float w, float h, float value, int cap, Color accent, bool labels)
	{
		for (int milestone = 1; milestone <= 3; milestone++) {
			float fraction = milestone / 3f;
			float markX = x + w * fraction;
			// A NaN or infinite value reaches no milestone. The second milestone is reached at a
			// value of 66.67 or more.
			bool reached = float.IsFinite(value) && value / 100f >= milestone / 3f;
			// A cap below a third disables that marker regardless of the value. For example, a cap
			// of 60 disables the 2/3 and 3/3 marks.
			Color color = cap / 100f < fraction ? _theme.TextDisabled : reached ? accent : _theme.TextMuted;
			Panel(markX - 2, y - 5, 4, h + 10, color);
			Panel(markX - 4, y - 7, 8, 3, color);
			if (labels)
				Caption(markX - (milestone == 3 ? 25 : 10), y + h + 6, $"{milestone}/3", color);
		}
	}

	/// <summary>A small modal button with text but no key cap; a disabled one
	/// gives "Unavailable" as its reason.</summary>
	public void MiniButton(string id, float x, float y, float w, float h, string text, bool enabled = true)
		=> DrawButton(new UiButton { Id = id, Label = text, Enabled = enabled, DisabledReason = enabled ? null : "Unavailable" }, x, y, w, h, _theme.Accent);

	/// <summary>Width a verb chip drawn with VerbChip will take, for
	/// laying chips out in a row before drawing them.</summary>
	public float MeasureVerbChip(string keyCap, string label)
	{
		_key.Value = keyCap;
		_key.Position = new Vector2f(0, 0);
		_sub.Value = label;
		_sub.Position = new Vector2f(0, 0);
		// This must match VerbChip's layout: the cap text plus 14 of padding, a 6 gap, then the
		// label.
		return _key.GlobalBounds.Width + 14f + 6 + _sub.GlobalBounds.Width;
	}

	/// <summary>One small verb chip -- its key cap then its plain-language
	/// action. Registered as a focus and click target when <paramref name="id"/>
	/// is not null; disabled chips take no clicks.</summary>
	public void VerbChip(string? id, float x, float y, string keyCap, string label, bool enabled = true)
	{
		_key.Value = keyCap;
		_key.Position = new Vector2f(0, 0);
		float capWidth = _key.GlobalBounds.Width + 14f;
		_sub.Value = label;
		_sub.Position = new Vector2f(0, 0);
		float labelWidth = _sub.GlobalBounds.Width;
		float width = capWidth + 6 + labelWidth;
		if (id != null)
			_focusable.Add(id);
		// A chip with an id is focusable even when disabled, but only an enabled one is hovered,
		// highlighted or recorded as a hit.
		bool clickable = enabled && id != null;
		bool hover = clickable && (FocusedId == id || new FloatRect(x, y, width, VerbChipHeight).Contains(_mouse.X, _mouse.Y));
        _rect.Size = new Vector2f(capWidth, KeyCapHeight);
        _rect.Position = new Vector2f(x, y + (VerbChipHeight - KeyCapHeight) / 2);
        _rect.FillColor = hover ? _theme.ButtonHover : new Color(8, 12, 20, 160);
        _rect.OutlineColor = enabled ? _theme.Accent : _theme.TextDisabled;
        _rect.OutlineThickness = 1;
        TalnodorGame.Window.Draw(_rect);
        _key.Color = enabled ? _theme.Accent : _theme.TextDisabled;
        _key.Position = new Vector2f(x + 7f, y + 6);
        _key.Draw();
        _sub.Color = !enabled ? _theme.TextDisabled : hover ? _theme.Text : _theme.TextMuted;
        _sub.Position = new Vector2f(x + capWidth + 6, y + 6);
        _sub.Draw();
		if(clickable)
			Hits.Add(new(id!, new FloatRect(x, y, width, VerbChipHeight)));
	}

	/// <summary>Draws a button in the theme's accent.</summary>
	public void Button(UiButton button, float x, float y, float w) => Button(button, x, y, w, _theme.Accent);

	/// <summary>Draws a button in the given accent.</summary>
	public void Button(UiButton button, float x, float y, float w, Color accent) => DrawButton(button, x, y, w, ButtonHeight, accent);

	/// <summary>Draws a toggle-height button in the theme's accent.</summary>
	public void Toggle(UiButton button, float x, float y, float w) => Toggle(button, x, y, w, _theme.Accent);

	/// <summary>Draws a toggle-height button in the given accent.</summary>
	public void Toggle(UiButton button, float x, float y, float w, Color accent) => DrawButton(button, x, y, w, ToggleHeight, accent);

	/// <summary>Draws a filled rectangle, outlined only when an outline color is given.</summary>
	public void Panel(float x, float y, float w, float h, Color fill, Color? outline = null, float thickness = 1f)
	{
		_rect.Size = new Vector2f(w, h);
		_rect.Position = new Vector2f(x, y);
		_rect.FillColor = fill;
		_rect.OutlineColor = outline ?? Color.Transparent;
		_rect.OutlineThickness = outline.HasValue ? thickness : 0;
		TalnodorGame.Window.Draw(_rect);
	}

	/// <summary>Draws small text and returns its width.</summary>
	public float Caption(float x, float y, string text, Color color)
	{
		_small.Value = text;
		_small.Color = color;
		_small.Position = new Vector2f(x, y);
		_small.Draw();
		// The position is reset after drawing so the returned width is measured unplaced, and the
		// next measurement starts from the origin.
		_small.Position = new Vector2f(0, 0);
		return _small.GlobalBounds.Width;
	}

	public float PillRight(float rightX, float y, string text, Color fill, Color textColor)
	{
		_small.Value = text;
		_small.Position = default;
		float w = _small.GlobalBounds.Width + 18;
		// The pill's width is measured first so its right edge lands on rightX. The 18 is the 9 of
		// padding on each side that Pill adds.
		return Pill(rightX - w, y, text, fill, textColor);
	}

	public float Pill(float x, float y, string text, Color fill, Color textColor)
	{
		_small.Value = text;
		_small.Position = default;
		float w = _small.GlobalBounds.Width + 18;
		Panel(x, y, w, 22, fill, null);
		_small.Color = textColor;
		_small.Position = new Vector2f(x + 9, y + 4);
		_small.Draw();
		return w;
	}

	/// <summary>Draws a draggable trait bar: the value fills the track, ticks
	/// mark each step, a hatched region and marker show the cap, and the value
	/// is captioned above the slider. Records the track for dragging.</summary>
	public void TraitBar(string id, float x, float y, float w, int value, int cap, int step, Color accent, bool focused)
	{
		_focusable.Add(id);
		// While nothing has keyboard focus, the caller's flag decides. Once focus exists, only the
		// focused id counts, so two bars never both appear focused.
		focused = FocusedId == null ? focused : FocusedId == id;
		var track = new FloatRect(x, y + TrackTop, w, TrackHeight);
		var hitZone = new FloatRect(x - 6, y, w + 12, TraitBarHeight);
		bool hover = hitZone.Contains(_mouse.X, _mouse.Y);
		// Both cap and value are clamped to 0–100 for placement. The value caption and tick
		// shading still use the raw value.
		float capX = x + (w * Math.Clamp(cap, 0, 100) / 100);
		float valueX = x + (w * Math.Clamp(value, 0, 100) / 100);
		Panel(track.Left, track.Top, track.Width, track.Height, _theme.SurfaceRaised, focused ? accent : _theme.Outline);
		if(cap < 100) {
			Panel(capX, track.Top, (x + w) - capX, track.Height, new(8, 10, 14, 200));
			// The rectangle is rotated for each slash and then reset to 0, because _rect is shared
			// with Panel and every other draw.
			for(float slash = capX + 3; slash < x + w - 2; slash += 7) {
				_rect.Size = new(2, track.Height + 2);
				_rect.Position = new(slash, track.Top - 1);
				_rect.Rotation = 28;
				_rect.FillColor = new(70, 80, 96, 150);
				_rect.OutlineThickness = 0;
				TalnodorGame.Window.Draw(_rect);
				_rect.Rotation = 0;
			}
		}
		if(valueX > x)
			Panel(x, track.Top, valueX - x, track.Height, accent);
		int stepSize = Math.Max(1, step);
		// Ticks are drawn at each step strictly between 0 and 100. A step of 0 or less is treated
		// as 1, which avoids an endless loop. For example, a step of 25 draws ticks at 25, 50 and
		// 75.
		for(int tick = stepSize; tick < 100; tick += stepSize) {
			float tickX = x + w * tick / 100;
			Panel(tickX, track.Top + 2, 1, track.Height - 4, tick <= value ? new(0, 0, 0, 70) : new(160, 176, 200, 60));
		}
		if(cap < 100) {
			Panel(capX - 1, track.Top - 5, 2, track.Height + 10, _theme.Attention);
			string capText = $"max {cap} %";
			_small.Value = capText;
			_small.Position = default;
			float capTextWidth = _small.GlobalBounds.Width;
			// The cap caption sits just right of the marker, but is pulled left when it would run
			// past the track's end.
			Caption(Math.Min(capX + 4, x + w - capTextWidth), y + TrackTop + track.Height + 2, capText, _theme.Attention);
		}
		Panel(valueX - 5, track.Top - 4, 10, track.Height + 8, hover || focused ? _theme.Text : new(210, 218, 230), accent, focused ? 2 : 1);
		string valueText = value > 0 ? $"+{value} %" : "+0 %";
		_small.Value = valueText;
		_small.Position = default;
		float textWidth = _small.GlobalBounds.Width;
		// The caption is centered on the slider but clamped so it overhangs the track by at most 4
		// on either side.
		float left = Math.Clamp(valueX - (textWidth / 2), x - 4, x + w - textWidth + 4);
		Caption(left, y + 2, valueText, value > 0 ? _theme.Text : _theme.TextMuted);
		TraitBars.Add(new(id, track, hitZone));
	}

	protected void DrawButton(UiButton button, float x, float y, float w, float h, Color accent)
	{
		bool enabled = button.Enabled;
		bool hover = new FloatRect(x, y, w, h).Contains(_mouse.X, _mouse.Y);
		bool engaged = enabled && (button.Primary || button.Selected);
		float target = hover || FocusedId == button.Id? 1 : 0;
		// Hover state is stored per Id, so buttons that share an Id share one eased value. The
		// dictionary is never pruned.
		float was = _hover.GetValueOrDefault(button.Id);
		// Eased by frame time, with long frames capped at 0.1s.
		float eased = was + ((target - was) * (1f - MathF.Exp(-18f * Math.Clamp(TalnodorGame.DeltaSeconds, 0f, 0.1f))));
		_hover[button.Id] = eased;
		Color fill = !enabled ? _theme.ButtonDisabled : (engaged ? _theme.ButtonPrimary : _theme.ButtonFill);
		fill = WidgetTheme.Blend(fill, _theme.ButtonHover, eased);
		// Once the eased hover passes 5%, the accent line appears, so a fading highlight keeps its
		// accent briefly after the mouse leaves.
		Chrome(new FloatRect(x, y, w, h), fill, engaged || eased > 0.05f ? accent : _theme.Outline, _theme.Ribbon);
		if(FocusedId == button.Id) Panel(x + 12, y + h - 3, w - (12 * 2), 2, accent);
		_focusable.Add(button.Id);
		if((hover || FocusedId == button.Id) && button.DisabledReason != null)
			QueueTooltip(new FloatRect(x, y, w, h), button.DisabledReason);
        _key.Value = button.KeyCap ?? string.Empty;
        _key.Position = default;
		// The 30 reserves room for the cap's own 14 of padding plus its 10 gap from the right edge
		// and some space before the text.
		float capWidth = button.KeyCap == null ? 0 : _key.GlobalBounds.Width + 30;
		float pad = w < 80 ? 6 : 16;
		float textWidth = Math.Max(0, w - (pad * 2) - capWidth);
		float textLeft = x + pad;
		// A disabled reason takes the place of the sub-label text on the button itself.
		string sub = button.DisabledReason ?? button.SubLabel;
		_label.Value = UiText.Ellipsize(_label, button.Label, textWidth);
		// The tooltip is only queued when the label was cut by ellipsizing. Any earlier tooltip
		// for the same button, such as the disabled reason, is replaced, because only the last
		// queued tooltip is drawn.
		if(_label.Value != button.Label && (hover || FocusedId == button.Id))
			QueueTooltip(new FloatRect(x, y, w, h), sub == null ? button.Label : button.Label + "\n" + sub);
		_label.Color = enabled ? _theme.Text : _theme.TextDisabled;
		// The two-line layout only fits at toggle height (44) or more. Shorter buttons drop the
		// sub line and center the label.
		if(sub != null && h >= ToggleHeight) {
			_label.Position = new Vector2f(textLeft, y + 6);
			_label.Draw();
			_sub.Value = UiText.Ellipsize(_sub, sub, textWidth);
			// A non-short-circuit & is used here. Unlike the label tooltip, this one reacts only
			// to mouse hover, not to focus.
			if(sub != _sub.Value & hover)
				QueueTooltip(new FloatRect(x, y, w, h), sub);
			_sub.Color = enabled ? _theme.TextMuted : _theme.TextDisabled;
			_sub.Position = new Vector2f(textLeft, y + h - 20);
			_sub.Draw();
		} else {
			_label.Position = new Vector2f(textLeft, y + (h - 20) / 2);
			_label.Draw();
		}
		if (button.KeyCap != null)
			DrawKeyCap(x + w, y + (h - KeyCapHeight) / 2, button.KeyCap!, enabled, accent);
		if(enabled)
			Hits.Add(new(button.Id, new FloatRect(x, y, w, h)));
	}

	private void DrawKeyCap(float rightX, float y, string text, bool enabled, Color accent)
	{
		_key.Value = text;
		_key.Position = new Vector2f(0, 0);
		float w = _key.GlobalBounds.Width + 14;
		Panel(rightX - w - 10, y, w, KeyCapHeight, new(8, 12, 20, 160), enabled ? accent : _theme.TextDisabled);
		_key.Color = enabled ? accent : _theme.TextDisabled;
		_key.Position = new Vector2f(rightX - w - 3, y + 4);
		_key.Draw();
	}
}
