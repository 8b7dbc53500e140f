using SFML.Window;

namespace Galtarex.Game;

/// <summary>One control: its id, the chord shown for it, its action text and the keys or mouse button behind it.</summary>
public sealed record ControlLegendEntry(string Id, string Action, string Chord,
    ControlAudience Audience, IReadOnlyList<Keyboard.Key> Keys,
    Mouse.Button? MouseButton = null, bool UsesWheel = false, bool ShowInOverlay = true)
{
    /// <summary>
    /// Uses the localized "legend.&lt;Id&gt;" text when present, else the Action text.
    /// </summary>
    public string Label => Loc.Has("legend." + Id) ? Loc.T("legend." + Id) : Action;

    /// <summary>Each key, and the mouse button, as a combination of its own.</summary>
    public IReadOnlyList<KeyCombination> Combinations =>
        [.. Keys.Select(key => new KeyCombination(key, null)), .. MouseButton is { } button ? [new KeyCombination(null, button)] : Array.Empty<KeyCombination>()];
}

/// <summary>A key, a mouse button, or both together.</summary>
public readonly record struct KeyCombination(Keyboard.Key? Key, Mouse.Button? Button)
{
    public bool IsHeld(Func<Keyboard.Key, bool> isKeyDown, Func<Mouse.Button, bool> isMouseButtonDown) =>
        (Key is not { } key || isKeyDown(key)) && (Button is not { } button || isMouseButtonDown(button))
        && (Key is not null || Button is not null);
}
