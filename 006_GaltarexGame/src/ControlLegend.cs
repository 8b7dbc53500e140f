/*
 * Holds one fixed table of control entries. Each entry pairs an id, a label key, chord text, an
 * audience mask and the keys, plus an optional mouse button, that it answers to. Reads go through
 * All or Find, and both pass each raw entry through Resolve, which rebuilds the chord text and key
 * lists for a few ids on every access instead of keeping what the table captured at class
 * initialization. Rows filters the resolved entries by overlay visibility and audience overlap, in
 * table order. Overlay joins those rows into text, and Pressed tests an entry's keys at a stride
 * of two.
 */
using System.Linq;
using SFML.Window;
using SK = Galtarex.Net.SkillCodes;

namespace Galtarex.Game;

/// <summary>The single, role-aware source for presented control meanings.</summary>
public static class ControlLegend
{
    /// <summary>
    /// Rows tests audiences with a bitwise AND, so these combined values act as flag sets: an entry
    /// matches any surface whose audience shares at least one bit.
    /// </summary>
    private const ControlAudience MatchRoles = ControlAudience.Master | ControlAudience.Challenger;
    /// <summary>
    /// Everywhere contains only the Master, Challenger and Battlefield bits. An entry marked
    /// Everywhere reaches Harbor or the prepare surfaces only if those audience values share one of
    /// these bits.
    /// </summary>
    private const ControlAudience Everywhere = MatchRoles | ControlAudience.Battlefield;

    /// <summary>
    /// Table order is the overlay's row order, because All and Rows keep it. Find takes the first
    /// matching id, so a second entry with the same id would never be returned. Several entries
    /// share a key or a click, such as Space, Enter or right-click, and the audience passed in
    /// decides which of them is listed. Chord strings here are evaluated once when the class
    /// initializes.
    /// </summary>
    private static readonly ControlLegendEntry[] Fixed =
    [
        new("move", "verb.move", KeyboardLayout.MoveChord, Everywhere, []),
        new("run", "verb.run", Loc.T("key.shift"), Everywhere, [Keyboard.Key.LShift, Keyboard.Key.RShift]),
        new("jump", "verb.jump", Loc.T("key.ctrl"), Everywhere, [Keyboard.Key.LControl, Keyboard.Key.RControl]),
        new("master-attack", "verb.masterAttack", Loc.T("key.space"), ControlAudience.Master, [Keyboard.Key.Space]),
        new("master-primary", "verb.masterPrimary", Loc.T("key.leftClick"), ControlAudience.Master, [], Mouse.Button.Left),
        new("challenger-primary", "verb.challengerPrimary", Loc.T("key.leftClick"), ControlAudience.Challenger, [], Mouse.Button.Left),
        new("release", "verb.releaseCapture", Loc.T("key.rightClick"), ControlAudience.Master, [], Mouse.Button.Right),
        new("secondary-cancel", "verb.cancelDrag", Loc.T("key.rightClick"), ControlAudience.Master, [], Mouse.Button.Right, ShowInOverlay: false),
        new("cancel-drag", "verb.cancelDrag", Loc.T("key.esc"), ControlAudience.Master, [Keyboard.Key.Escape]),
        new("triggers", "verb.triggers", Loc.T("gauge.triggers"), MatchRoles, [Keyboard.Key.Num1, Keyboard.Key.Num2, Keyboard.Key.Num3]),
        new("cast", "verb.cast", Loc.T("key.numbers"), ControlAudience.Master, NumberKeys(SK.Count - 2)),
        new("inspect", "verb.masterInspect", $"{Loc.T("key.alt")} + {Loc.T("key.leftClick")}", ControlAudience.Master, [Keyboard.Key.LAlt, Keyboard.Key.RAlt]),
        new("ready", "verb.ready.key", Loc.T("key.r"), MatchRoles, [Keyboard.Key.R]),
        new("pause", "verb.pause", Loc.T("key.p"), MatchRoles, [Keyboard.Key.P]),
        new("start", "verb.start", Loc.T("key.space"), ControlAudience.Master, [Keyboard.Key.Space]),
        new("primary-action", "verb.primaryAction", Loc.T("key.space"), MatchRoles, [Keyboard.Key.Space]),
        new("practice-primary", "verb.practicePrimary", Loc.T("key.enter"), MatchRoles, [Keyboard.Key.Enter]),
        new("tool", "verb.tool", KeyboardLayout.ToolChord, ControlAudience.Master, [Keyboard.Key.F1, Keyboard.Key.F2, Keyboard.Key.F3, Keyboard.Key.F4]),
        new("palette", "verb.palette", Loc.T("key.p"), ControlAudience.Master, [Keyboard.Key.P]),
        new("camera", "verb.camera", Loc.T("key.wasd"), ControlAudience.Master, KeyboardLayout.Move),
        new("help", "verb.help", Loc.T("key.h"), Everywhere, [Keyboard.Key.H]),
        new("recenter", "verb.recenter", Loc.T("key.e"), Everywhere, [Keyboard.Key.E]),
        new("refresh", "verb.refresh", Loc.T("key.f5"), ControlAudience.Harbor, [Keyboard.Key.F5]),
        new("join-challenger", "verb.joinChallenger", Loc.T("key.enter"), ControlAudience.Harbor, [Keyboard.Key.Enter]),
        new("join-master", "verb.joinMaster", Loc.T("key.m"), ControlAudience.Harbor, [Keyboard.Key.M]),
        new("create", "verb.create", Loc.T("key.c"), ControlAudience.Harbor, [Keyboard.Key.C]),
        new("local", "verb.local", Loc.T("key.l"), ControlAudience.Harbor, [Keyboard.Key.L]),
        new("local-role", "verb.localRole", Loc.T("key.tab"), ControlAudience.LocalPrepare, [Keyboard.Key.Tab]),
        new("scenario", "verb.scenario", Loc.T("key.enter"), ControlAudience.LocalPrepare, [Keyboard.Key.Enter, Keyboard.Key.NumpadEnter]),
        new("cycle-class", "verb.cycleClass", KeyboardLayout.MoveChord, ControlAudience.MasterPrepare, KeyboardLayout.Arrows),
        new("settings", "verb.settings", Loc.T("key.o"), Everywhere, [Keyboard.Key.O]),
        new("sign-in", "verb.signIn", Loc.T("key.f3"), Everywhere, [Keyboard.Key.F3]),
        new("one-shot", "verb.oneShotCopy", Loc.T("key.f4"), ControlAudience.One, [Keyboard.Key.F4]),
        new("rename-guest", "verb.renameGuest", Loc.T("key.f2"), ControlAudience.Harbor, [Keyboard.Key.F2]),
        new("exit-match", "verb.exitMatch", Loc.T("key.backspace"), MatchRoles, [Keyboard.Key.Backspace]),
        new("exit-battlefield", "verb.exitBattlefield", Loc.T("key.backspace"), ControlAudience.Battlefield, [Keyboard.Key.BackSpace]),
    ];

    /// <summary>
    /// Builds a new resolved list on each read, with no caching, so each caller gets chord text
    /// computed at that moment.
    /// </summary>
    public static IReadOnlyList<ControlLegendEntry> All => [.. Fixed.Select(Resolve)];
    /// <summary>
    /// Each of these properties runs a linear First search over Fixed plus Resolve on every read.
    /// An id absent from the table makes First throw InvalidOperationException.
    /// </summary>
    public static ControlLegendEntry Move => Find("move");
    public static ControlLegendEntry Run => Find("run");
    public static ControlLegendEntry Jump => Find("jump");
    public static ControlLegendEntry MasterAttack => Find("master-attack");
    public static ControlLegendEntry MasterPrimary => Find("master-primary");
    public static ControlLegendEntry ChallengerPrimary => Find("challenger-primary");
    public static ControlLegendEntry Release => Find("release");
    public static ControlLegendEntry Triggers => Find("triggers");
    /// <summary>
    /// Cast's keys come from NumberKeys(SK.Count - 2), the consecutive number keys starting at
    /// Num1.
    /// </summary>
    public static ControlLegendEntry Cast => Find("cast");
    public static ControlLegendEntry Ready => Find("ready");
    public static ControlLegendEntry Pause => Find("pause");
    public static ControlLegendEntry Start => Find("start");
    public static ControlLegendEntry PrimaryAction => Find("primary-action");
    public static ControlLegendEntry PracticePrimary => Find("practice-primary");
    public static ControlLegendEntry CancelDrag => Find("cancel-drag");
    public static ControlLegendEntry SecondaryCancel => Find("secondary-cancel");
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

    /// <summary>Verb/chord rows resolved for <paramref name="audience"/>.</summary>
    public static IReadOnlyList<(string Chord, string Verb)> Rows(ControlAudience audience) =>
        [.. All.Where(entry => entry.ShowInOverlay && (entry.Audience & audience) != 0)
            .Select(entry => (entry.Chord, entry.Label))];

    /// <summary>The help overlay's lines for <paramref name="audience"/>.</summary>
    public static string Overlay(ControlAudience audience)
        => string.Join('\n', Rows(audience).Select(row => row.Chord + "  ·  " + row.Verb));

    /// <summary>
    /// Checks Keys[index], Keys[index + 2] and so on, and returns true at the first key for which
    /// isPressed is true. With triggers' keys [Num1, Num2, Num3], index 0 tests Num1 and Num3, and
    /// index 1 tests Num2 only. An entry with no keys, such as a mouse-only one, or an index at or
    /// past the count returns false. What "pressed" means, held or just pressed, is up to the
    /// caller's delegate.
    /// </summary>
    public static bool Pressed(ControlLegendEntry entry, int index, Func<Keyboard.Key, bool> isPressed)
    {
        for (var i = index; i < entry.Keys.Count; i += 2)
            if (isPressed(entry.Keys[i])) return true;
        return false;
    }

    /// <summary>
    /// Matches ids ordinally, so the match is case-sensitive. It returns the resolved copy, so move
    /// gets both the Move and Arrows keys, tool gets the current Tool keys, and the mouse and
    /// camera entries get freshly evaluated chord text.
    /// </summary>
    private static ControlLegendEntry Find(string id) => Resolve(Fixed.First(entry => string.Equals(entry.Id, id, StringComparison.Ordinal)));

    /// <summary>Keeps one shared entry while letting each surface bind its verbs separately.</summary>
    private static ControlLegendEntry Resolve(ControlLegendEntry entry) => entry.Id switch
    {
        "move" => entry with { Chord = KeyboardLayout.MoveChord, Keys = [.. KeyboardLayout.Move, .. KeyboardLayout.Arrows] },
        "tool" => entry with { Chord = KeyboardLayout.ToolChord, Keys = [.. KeyboardLayout.Tool] },
        "inspect" => entry with { Chord = $"{Loc.T("key.alt")} + {Loc.T("key.leftClick")}" },
        "master-primary" or "challenger-primary" => entry with { Chord = Loc.T("key.leftClick") },
        "release" => entry with { Chord = Loc.T("key.rightClick") },
        "camera" => entry with { Chord = Loc.T("verb.camera.keys") },
        _ => entry,
    };

    /// <summary>
    /// Adds the index to Num1, so the result relies on Num1 onward being consecutive in the enum.
    /// For example, a count of 5 yields Num1 through Num5. A count above nine continues into the
    /// members after Num9, zero yields an empty list, and a negative count makes Enumerable.Range
    /// throw.
    /// </summary>
    private static IReadOnlyList<Keyboard.Key> NumberKeys(int count) =>
        [.. Enumerable.Range(0, count).Select(index => (Keyboard.Key)(Keyboard.Key.Num1 + index))];
}
