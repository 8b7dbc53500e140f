using SFML.Window;

namespace Galtarex.Game;

/// <summary>One control: its id, the chord shown for it, its action text and the keys or mouse button behind it.</summary>
public sealed record ControlLegendEntry(string Id, string Chord, string Action,
    ControlAudience Audience, IReadOnlyList<Keyboard.Key> Keys,
    Mouse.Button? MouseButton = null, bool UsesWheel = false, bool ShowInOverlay = true)
{
    /// <summary>
    /// Uses the localized "legend.&lt;Id&gt;" text when present, else the Action text.
    /// </summary>
    public string Label => Loc.Has("legend." + Id) ? Loc.T("legend." + Id) : Action;
}
