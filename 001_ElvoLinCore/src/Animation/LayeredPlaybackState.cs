namespace ElvoLin.Core.Animation;

/// <summary>
/// A snapshot rebuilt on every Update. Playing stays true while the overlay blend is nonzero or
/// heading to a nonzero target, even after both clips stop.
/// </summary>
public sealed class LayeredPlaybackState
{
    public bool Playing { get; set; }

    public ResolvedPlaybackState BaseState { get; set; } = new();

    public ResolvedPlaybackState OverlayState { get; set; } = new();

    public string? OverlayMaskName { get; set; }

    public float OverlayBlend { get; set; }

    public OverlayBlendMode OverlayBlendMode { get; set; }

    /// <summary>
    /// Base-channel events come first, then overlay events, each in controller order.
    /// </summary>
    public IReadOnlyList<ResolvedAnimEvent> FiredEvents { get; set; } = Array.Empty<ResolvedAnimEvent>();

    /// <summary>
    /// Per-bone overlay composition weight (mask weight × current overlay blend),
    /// keyed by bone name. Bones the overlay does not affect have a weight of zero.
    /// </summary>
    public IReadOnlyDictionary<string, float> OverlayWeightsByBone { get; set; } =
        new Dictionary<string, float>();

    /// <summary>
    /// Per-bone dominant channel ("base" or "overlay"), keyed by bone name.
    /// A bone counts as "overlay" when the overlay replaces the base pose with a
    /// weight above one half.
    /// </summary>
    public IReadOnlyDictionary<string, string> DominantChannelByBone { get; set; } =
        new Dictionary<string, string>();
}
