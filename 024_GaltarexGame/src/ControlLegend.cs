/*
 * Keeps one fixed table of control entries and serves it three ways: as the full list, as one
 * named property per id, and as overlay text filtered by audience flags. Each entry carries an id,
 * audience flags, keys, an action label, a chord label and a description. ControlLegendOverlay is
 * a game object that toggles on the Help entry's first key and scrolls with the wheel or Up/Down
 * while open. In the GUI pass it wraps the overlay text for the current audience into a scrollable
 * window. The audience comes from a delegate read on every draw, so the rows shown follow whatever
 * the caller reports at that moment.
 */
using TalvoVia;
using SFML.Window;

namespace Galtarex.Game;

/// <summary>
/// The controls HUD rows.
/// </summary>
public static class ControlLegend
{
    private const ControlAudience MatchRoles =
        ControlAudience.Master | ControlAudience.Challenger;
    /// <summary>
    /// Everywhere combines the three role flags, so an entry using it matches any audience that
    /// overlaps at least one of them in Overlay.
    /// </summary>
    private const ControlAudience Everywhere =
        ControlAudience.Master | ControlAudience.Challenger | ControlAudience.Battlefield;

    /// <summary>
    /// Order matters: Overlay lists rows in this order, and Find returns the first entry with a
    /// given id, so ids must stay unique. Some keys appear in more than one entry (L for local and
    /// local-role, F2 for refresh and rename-guest); this table only labels keys, and nothing here
    /// maps a key back to a single entry.
    /// </summary>
    private static readonly ControlLegendEntry[] Entries =
    [
        new("move", ControlAudience.Battlefield | ControlAudience.Match, new[] { Keyboard.Key.A, Keyboard.Key.D },
            "Move", "Arrows", "←/→ walk and run robustly · A/D match arrows.", false, false, 2f, 2f),
        new("run", ControlAudience.Battlefield | ControlAudience.Match, new[] { Keyboard.Key.LShift, Keyboard.Key.RShift },
            "Run/lock", "Shift", "Hold Shift to run; double-tap the direction to lock a run after release."),
        new("jump", ControlAudience.Battlefield | ControlAudience.Match, new[] { Keyboard.Key.Up },
            "Jump", "Up", "Jump; hold BOTH arrows for a fast stop-pivot and opposite run."),
        new("master-attack", ControlAudience.Battlefield | ControlAudience.Match, new[] { Keyboard.Key.Space },
            "Melee", "Space", "Master releases a melee swing."),
        new("master-primary", Everywhere, new[] { Keyboard.Key.Space },
            "Hold melee", "Space", "Hold for a stronger release. Keep holding to swing repeatedly."),
        new("challenger-primary", Everywhere, new[] { Keyboard.Key.Z },
            "Primary", "Z", "Hold for a stronger release. Keep holding to fire or thrust repeatedly."),
        new("release", Everywhere, new[] { Keyboard.Key.Up },
            "Release", "Up", "Jump to release phage · while possessed to escape."),
        new("triggers", Everywhere, new[] { Keyboard.Key.C, Keyboard.Key.V, Keyboard.Key.X },
            "Use three", "C/V/X", "Use the three slots listed on each action."),
        new("cast", Everywhere, new[] { Keyboard.Key.Num1, Keyboard.Key.Numpad1 },
            "Major action", "1-9 / Num1-9", "Use virus, shield, melee, princess, guardian, relocate, star, sensory pack, or friendly reattach."),
        new("ready", Everywhere, new[] { Keyboard.Key.Q },
            "Ready", "Q", "Ready; connect every player before Enter."),
        new("start", ControlAudience.Master, new[] { Keyboard.Key.Return },
            "Start", "Enter", "Master starts when all seats are ready."),
        new("tool", ControlAudience.Master | ControlAudience.Global, new[] { Keyboard.Key.E },
            "Palette", "E", "Open the prebuilt tile/decoration palette."),
        new("palette", ControlAudience.Master | ControlAudience.Global, NumberKeys(8),
            "Choose", "1-8", "Select a listed floor, wall, ceiling, or decoration."),
        new("help", Everywhere, new[] { Keyboard.Key.F1 },
            "Controls", "F1", "Open or close this catalogue."),
        new("recenter", Everywhere, new[] { Keyboard.Key.F10 },
            "Fit screen", "F10", "Fit the world to this display."),
        new("refresh", ControlAudience.Global, new[] { Keyboard.Key.F2 },
            "Refresh", "F2", "Re-enumerate monitors, including for video capture.", false),
        new("join-challenger", ControlAudience.Global, new[] { Keyboard.Key.J },
            "Defend", "J", "Join this computer into an existing match as the defender."),
        new("join-master", ControlAudience.Global, new[] { Keyboard.Key.K },
            "Challenge", "K", "Join this computer into an existing match as the attacker."),
        new("create", ControlAudience.Global, new[] { Keyboard.Key.P },
            "Create", "P", "Create one Master plus this computer's selected challenger class."),
        new("local", ControlAudience.Global, new[] { Keyboard.Key.L },
            "All roles here", "L", "Start one-shot with all three character classes selected locally."),
        new("local-role", ControlAudience.Global, new[] { Keyboard.Key.L },
            "Other roles here", "L", "Start with the first two classes selected locally."),
        new("scenario", ControlAudience.Global, new[] { Keyboard.Key.O },
            "Scenario", "O", "Toggle the dangerous developer scenario."),
        new("cycle-class", ControlAudience.Global, new[] { Keyboard.Key.Tab },
            "Class", "Tab", "Cycle this computer's selected challenger class."),
        new("settings", ControlAudience.Global, new[] { Keyboard.Key.S },
            "Settings", "S", "Open settings before connecting."),
        new("sign-in", ControlAudience.Global, new[] { Keyboard.Key.A },
            "Choose", "A", "Choose Login, Setting up, or Free guest.\nCtrl+A signs in with Steam."),
        new("one-shot", ControlAudience.Global, new[] { Keyboard.Key.F },
            "One-shot", "F", "Turn one-match exit on or off."),
        new("rename-guest", ControlAudience.Global, new[] { Keyboard.Key.F2 },
            "Rename", "F2", "Rename the Free guest."),
        new("exit-match", ControlAudience.Global, new[] { Keyboard.Key.X },
            "Exit", "X", "Finish the match and return to Start."),
        new("exit-battlefield", Everywhere, new[] { Keyboard.Key.LControl, Keyboard.Key.RControl },
            "Exit", "Ctrl+X", "Confirm to finish and return to Start."),
    ];

    /// <summary>
    /// Returns the table in declaration order, exposed through a read-only interface.
    /// </summary>
    public static IReadOnlyList<ControlLegendEntry> All => Entries;

    /// <summary>
    /// Each named property calls Find on every access, a linear search by id; an id absent from the
    /// table makes First throw InvalidOperationException rather than return null.
    /// </summary>
    public static ControlLegendEntry Move => Find("move");
    public static ControlLegendEntry Run => Find("run");
    public static ControlLegendEntry Jump => Find("jump");
    public static ControlLegendEntry MasterAttack => Find("master-attack");
    public static ControlLegendEntry MasterPrimary => Find("master-primary");
    public static ControlLegendEntry ChallengerPrimary => Find("challenger-primary");
    public static ControlLegendEntry Release => Find("release");
    public static ControlLegendEntry Triggers => Find("triggers");
    public static ControlLegendEntry Cast => Find("cast");
    public static ControlLegendEntry Ready => Find("ready");
    public static ControlLegendEntry Start => Find("start");
    public static ControlLegendEntry Tool => Find("tool");
    public static ControlLegendEntry Palette => Find("palette");
    public static ControlLegendEntry Help => Find("help");
    public static ControlLegendEntry Recenter => Find("recenter");
    public static ControlLegendEntry Refresh => Find("refresh");
    public static ControlLegendEntry JoinChallenger => Find("join-challenger");
    public static ControlLegendEntry JoinMaster => Find("join-master");
    public static ControlLegendEntry Create => Find("create");
    public static ControlLegendEntry Local => Find("local");
    public static ControlLegendEntry LocalRole => Find("local-role");
    public static ControlLegendEntry Scenario => Find("scenario");
    public static ControlLegendEntry CycleClass => Find("cycle-class");
    public static ControlLegendEntry Settings => Find("settings");
    public static ControlLegendEntry SignIn => Find("sign-in");
    public static ControlLegendEntry OneShot => Find("one-shot");
    public static ControlLegendEntry RenameGuest => Find("rename-guest");
    public static ControlLegendEntry ExitMatch => Find("exit-match");
    public static ControlLegendEntry ExitBattlefield => Find("exit-battlefield");

    /// <summary>
    /// Keeps entries flagged ShowInOverlay whose audience shares at least one bit with the
    /// requested audience. Each row prints the chord left-aligned in a 12-character field before
    /// the action, e.g. "[Space       ] Melee"; descriptions are not included. If nothing matches,
    /// the result is an empty string.
    /// </summary>
    public static string Overlay(ControlAudience audience) =>
        string.Join('\n', Entries
            .Where(entry => entry.ShowInOverlay && (entry.Audience & audience) is not 0)
            .Select(entry => $"[{entry.Chord,-12}] {entry.Action}"));

    /// <summary>
    /// Ids are compared ordinally, so matching is case-sensitive.
    /// </summary>
    private static ControlLegendEntry Find(string id) =>
        Entries.First(entry => string.Equals(entry.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Builds keys from Num1 upward by adding the index to Num1's enum value, which relies on the
    /// digit keys being consecutive in the SFML enum; a count of 8 gives Num1 through Num8, and 0
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<Keyboard.Key> NumberKeys(int count)
    {
        var keys = new List<Keyboard.Key>();
        keys.AddRange(Enumerable.Range(0, count).Select(index => (Keyboard.Key)((int)Keyboard.Key.Num1 + index)));
        return keys.AsReadOnly();
    }
}

/// <summary>
/// Full-screen controls catalogue whose state is the open flag and a scroll offset; the offset is
/// only brought into range when drawing.
/// </summary>
public sealed class ControlLegendOverlay : GameObject
{
    private readonly Func<ControlAudience> _audience;
    private readonly UiWidgets _widgets = new();
    private readonly TextLabel _text;
    private bool _open;
    /// <summary>
    /// Index of the top visible wrapped line; Loop may push it out of range, and DrawGUI clamps it
    /// before use.
    /// </summary>
    private int _firstLine;

    public ControlLegendOverlay(Func<ControlAudience> audience)
        : base("", debugDraw: false)
    {
        _audience = audience;
        Depth   = -1100;
        // Starts open only when UiReview.State is exactly "legend"; otherwise it waits for the
        // Help key.
        _open   = UiReview.State == "legend";
        _text   = new TextLabel(GameAssets.MediumFont, 17)
        {
            Color = new SFML.Graphics.Color(226, 238, 250),
            OutlineColor = new SFML.Graphics.Color(0, 0, 0, 190),
            OutlineThickness = 0,
        };
    }

    public override void Loop()
    {
        // The toggle is checked before the open test so the Help key can also open a closed
        // overlay; only the first key of the Help entry is read.
        if (Engine.IsKeyPressed(ControlLegend.Help.Keys[0]))
            Toggle();
        if (!_open)
            return;
        if (Engine.WheelDelta is not 0)
            _firstLine -= Math.Sign(Engine.WheelDelta) * 3;
        if (Engine.IsKeyPressed(Keyboard.Key.Down))
            _firstLine++;
        if (Engine.IsKeyPressed(Keyboard.Key.Up))
            _firstLine--;
    }

    public void Toggle() => _open = !_open;
    public bool IsOpen => _open;

    /// <summary>
    /// Nothing is drawn in world space; all output goes through DrawGUI.
    /// </summary>
    public override void Draw() { }

    public override void DrawGUI()
    {
        if (!_open)
            return;
        // Dims the whole UI area with a translucent black panel behind the window.
        _widgets.BeginFrame(Engine.MouseUiPosition, Engine.UiScale);
        _widgets.Panel(0, 0, Engine.UiSize.X, Engine.UiSize.Y, new SFML.Graphics.Color(0, 0, 0, 155));
        const float lineHeight = 26f;
        global::Talnodor.TopDown.Talnodor.UI.UiText.Crisp(_text, 17, Engine.UiScale);
        // Window width is capped at 660 and keeps a 48-unit margin on narrow screens, and text
        // wraps 48 units inside that; a 600-wide UI gives a 552 window and a 504 wrap width.
        float width = Math.Min(660f,
            Engine.UiSize.X - 48f);
        // The text is rebuilt and rewrapped every frame, so a change in the audience delegate's
        // result shows on the next draw.
        string[] lines = global::Talnodor.TopDown.Talnodor.UI.UiText.Wrap(
            _text, ControlLegend.Overlay(_audience()),
            width - 48f).Split('\n');
        // Requested height is 112 plus 26 per wrapped line; the number of lines that fit is then
        // taken from the body the window actually returns.
        var window = _widgets.Window("Controls", width,
            112 + lines.Length * lineHeight,
            30);
        // At least one line is always shown; a 300-unit body fits 11 lines of 26.
        int visible = Math.Max(1,
            (int)(window.Body.Height / lineHeight));
        // Clamps the scroll so the last page stays full: with 30 lines and 11 visible, _firstLine
        // stays within 0..19.
        _firstLine = Math.Clamp(_firstLine, 0,
            Math.Max(0, lines.Length - visible));
        _text.Value    = string.Join('\n', lines.Skip(_firstLine).Take(visible));
        _text.Position = new SFML.System.Vector2f(window.Body.X, window.Body.Y);
        _text.Draw();
        // The footer mentions scrolling only when the wrapped text has more lines than fit.
        _widgets.Caption(
            window.Footer.X,
            window.Footer.Y,
            lines.Length > visible
                ? "Wheel or Up/Down to scroll · Esc closes"
                : "F1 or Esc closes", UiTheme.TextMuted);
        _widgets.EndFrame();
    }
}
