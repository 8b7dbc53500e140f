#pragma warning disable CA1416 // SFML UI buttons are the native Windows build target.
using Talnodor.TopDown.UI;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor.UI;

/// <summary>
/// Presentation-only intent. Meaning remains in a caller-provided action.
/// A disabled button carries its reason, but no mutable state.
/// </summary>
public class UiButton
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public string? SubLabel { get; init; }
    public string? KeyCap { get; init; }
    public string? DisabledReason { get; init; }
    public bool Primary { get; init; }
    public bool Selected { get; init; }
    /// <summary>
    /// Enablement comes only from whether a disabled reason is present, so a disabled button always
    /// has a reason.
    /// </summary>
    public bool Enabled => DisabledReason is null;
}
