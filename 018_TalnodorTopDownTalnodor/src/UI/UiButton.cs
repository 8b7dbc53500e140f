using System.Numerics;
using TalvoVia;
using Talnodor.TopDown.UI;
using SFML.Graphics;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>A framed, keyboard-focusable button descriptor.</summary>
public class UiButton
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    /// <summary>Truthful second line, for example the current persistent setting.</summary>
    public string? SubLabel { get; init; }

    /// <summary>Visible text/icon replacement for the glyph in the inner diamond.</summary>
    public string? KeyCap { get; init; }

    /// <summary>Non-null explains an unavailable action; focus remains possible for discovery.</summary>
    public string? DisabledReason { get; init; }

    public bool Primary { get; init; }
    /// <summary>
    /// Any non-null reason disables the button, an empty string included.
    /// </summary>
    public bool Enabled => DisabledReason == null;

    /// <summary>Distinguishes active content in a mutually exclusive group (selectable lists).</summary>
    public bool Selected { get; init; }

    public bool Danger { get; init; }
}
