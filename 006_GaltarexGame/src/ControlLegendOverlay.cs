/*
 * Draws a full-screen help panel on the GUI pass only. The panel is toggled by the first key of
 * the help entry, unless the typing callback reports that a text field is open. It lists either
 * the caller's help text, wrapped into lines, or the ControlLegend rows for the audience read at
 * draw time. An optional notice appears above the list in the attention color. Loop changes the
 * scroll offset freely, and DrawGUI recomputes the layout each frame and clamps that offset to the
 * lines that fit. Every open or close goes through the pause callback, so the host can pause
 * behind the panel.
 */
using TalvoVia;
using Galtarex.Match;
using SFML.Graphics;
using SFML.System;
using SFML.Window;
using Talnodor.TopDown.Talnodor.UI;
using Talnodor.TopDown.UI;

namespace Galtarex.Game;

/// <summary>
/// H's full-screen reference for the current surface. It is DrawGUI-only.
/// </summary>
public sealed class ControlLegendOverlay : GameObject
{
    /// <summary>
    /// The line height for legend rows and the header height passed to Window. Wrapped help text
    /// uses 22 instead.
    /// </summary>
    private const float RowHeight = 30f;
    /// <summary>
    /// Called on every DrawGUI, so the listed rows follow the current surface without rebuilding
    /// the overlay.
    /// </summary>
    private readonly Func<ControlAudience> _audience;
    private readonly TextLabel _text;
    private readonly TextLabel _title;
    private bool _open;
    /// <summary>
    /// This is the index of the first visible line. Loop can push it below zero or past the end,
    /// and DrawGUI clamps it before it is used.
    /// </summary>
    private int _firstLine;
    /// <summary>
    /// This may be null when no callback is given, so every call to it uses ?.Invoke.
    /// </summary>
    private readonly Action<bool> _changed;
    private readonly Func<string> _notice;
    /// <summary>Optional text shown instead of the verb rows.</summary>
    private readonly Func<string?> _contents;
    /// <summary>True while a text field is open: H is typed into it and does not open the help.</summary>
    private readonly Func<bool>? _typing;
    /// <summary>
    /// Immediate-mode widgets: each DrawGUI brackets its drawing with BeginFrame and EndFrame.
    /// </summary>
    private readonly UiWidgets _widgets = new();

    /// <summary>
    /// Only the audience callback is required. The help argument becomes _contents, and when it
    /// returns non-empty text, that text replaces the control rows.
    /// </summary>
    public ControlLegendOverlay(Func<ControlAudience> audience, Action<bool>? onPauseChanged = null,
        Func<string>? notice = null, Func<string>? help = null, Func<bool>? typing = null) : base("", false)
    {
        _audience = audience;
        _changed = onPauseChanged;
        _notice = notice;
        _contents = help;
        _typing = typing;
        Depth = -1100;
        // Starts open when the UI review state is "legend", and then reports that open state
        // through the pause callback just as a toggle would.
        _open = UiReview.State == "legend";
        // The capture maquette draws no overlay background, so its light
        // panel would otherwise be judged against the live 3D world.
        if (_open) _changed?.Invoke(true);
        // These sizes, 16 and 20, must match the sizes that UiText.Crisp is given in DrawGUI.
        _text = new(GameAssets.MainFont, 16)
        {
            Color = UiTheme.Text,
            OutlineThickness = 0f,
        };
        _title = new(GameAssets.BoldFont, 20)
        {
            Color = UiTheme.TextHeader,
            OutlineThickness = 0f,
        };
    }

    /// <summary>
    /// A missing typing callback counts as not typing, because null != true. Scrolling only happens
    /// while the panel is open: each wheel event moves three lines, a positive delta moves up, and
    /// the arrow keys move one line.
    /// </summary>
    public override void Loop()
    {
        // Gameplay observes H itself. This UI edge only displays the legend.
        if (Engine.IsKeyPressed(ControlLegend.Help.Keys[0]) && _typing?.Invoke() != true) Toggle();
        if (!_open) return;
        if (Engine.WheelDelta != 0) _firstLine -= Math.Sign(Engine.WheelDelta) * 3;
        if (Engine.IsKeyPressed(Keyboard.Key.Down)) _firstLine++;
        if (Engine.IsKeyPressed(Keyboard.Key.Up)) _firstLine--;
    }

    /// <summary>
    /// Every call flips the state and notifies the pause callback, including calls from outside
    /// Loop.
    /// </summary>
    public void Toggle()
    {
        _open = !_open;
        _changed?.Invoke(_open);
    }

    public bool IsOpen => _open;

    public override void Draw()
    {
    }

    /// <summary>
    /// Rebuilds all layout every frame. For example, with a 1280-wide UI the panel is min(640,
    /// 1232) = 640 wide and text wraps at 592. The window's height is 116 plus the notice height
    /// plus the total line count times the line height.
    /// </summary>
    public override void DrawGUI()
    {
        if (!_open) return;
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        _widgets.Panel(0f, 0f, Engine.UiSize.X, Engine.UiSize.Y, UiTheme.Scrim);
        UiText.Crisp(_text, 16, Engine.UiScale);
        UiText.Crisp(_title, 20, Engine.UiScale);
        var width = Math.Min(640f, Engine.UiSize.X - 48f);
        var noticeText = _notice?.Invoke() ?? string.Empty;
        var noticeLines = noticeText.Length > 0
            ? UiText.Wrap(_text, noticeText, width - 48f).Split('\n')
            : Array.Empty<string>();
        var contents = _contents?.Invoke();
        var contentLines = contents is { Length: > 0 }
            ? UiText.Wrap(_text, contents, width - 48f).Split('\n')
            : Array.Empty<string>();
        // Non-empty help text hides the control rows completely, and 22-pixel lines are used
        // instead of 30.
        var rows = contents is { Length: > 0 } ? Array.Empty<(string, string)>() : ControlLegend.Rows(_audience());
        var totalLines = contentLines.Length + rows.Count;
        // Each notice line takes 22 pixels, plus a 12-pixel gap before the list.
        var noticeHeight = noticeLines.Length == 0 ? 0f : noticeLines.Length * 22f + 12f;
        var rowHeight = contentLines.Length != 0 ? 22f : RowHeight;
        var window = _widgets.Window(string.Empty, width, 116f + noticeHeight + totalLines * rowHeight, RowHeight);
        _title.Value = Loc.T("help.title");
        _title.Position = new Vector2f(window.Header.X, window.Header.Y + 4f);
        _title.Draw();
        var row = window.Body.Y;
        if (noticeLines.Length != 0)
        {
            _text.Value = string.Join('\n', noticeLines);
            // _text is shared, so the attention color set here has to be reset to UiTheme.Text
            // before the content or rows are drawn.
            _text.Color = UiTheme.Attention;
            _text.Position = new Vector2f(window.Body.X, row);
            _text.Draw();
            row += noticeHeight;
        }
        // The body height left after the notice decides how many lines fit, and at least one line
        // always counts as visible.
        var height = window.Body.Y + window.Body.Height - row;
        var visible = Math.Max(1, (int)(height / rowHeight));
        // Limits the offset to between 0 and the total minus the visible count. For example, 40
        // rows with 12 visible allows offsets 0 through 28.
        _firstLine = Math.Clamp(_firstLine, 0, Math.Max(0, totalLines - visible));
        if (contentLines.Length != 0)
        {
            _text.Value = string.Join('\n', contentLines.Skip(_firstLine).Take(visible));
            _text.Color = UiTheme.Text;
            _text.Position = new Vector2f(window.Body.X, row);
            _text.Draw();
        }
        else
        {
        // The chord column is as wide as the widest chip plus 10, so all verbs start at the same x
        // position.
        var chordWidth = rows.Count == 0 ? 0f : rows.Max(row => _widgets.MeasureVerbChip(row.Item1, string.Empty)) + 10f;
        foreach (var (chord, verb) in rows.Skip(_firstLine).Take(visible))
        {
            _widgets.VerbChip(null, window.Body.X, row, chord, string.Empty, true);
            // Shortens each verb to fit the width left after the chord column.
            _text.Value = UiText.Ellipsize(_text, verb, window.Body.Width - chordWidth);
            _text.Color = UiTheme.Text;
            _text.Position = new Vector2f(window.Body.X + chordWidth, row + 4f);
            _text.Draw();
            row += RowHeight;
        }
        }
        // Shows the scroll hint only when there are more lines than fit; otherwise it shows the
        // close hint.
        _widgets.Caption(window.Footer.X, window.Footer.Y,
            Loc.T(totalLines > visible ? "help.footer.scroll" : "help.footer.close"), UiTheme.TextMuted);
        _widgets.EndFrame();
    }
}
