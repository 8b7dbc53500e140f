namespace Galtarex.Game;

/// <summary>
/// The rig lab's review settings from the command line (--lab-sequence, --lab-time, --lab-scale, --lab-overlay);
/// B toggles the overlay while the lab runs.
/// </summary>
internal static class RigLabReviewOptions
{
    /// <summary>Absolute directory that receives one NNNN.png per frame; null draws live.</summary>
    internal static string? SequenceDirectory { get; set; }

    /// <summary>A fixed lab clock in seconds; null lets it run.</summary>
    internal static float? Time { get; set; }

    internal static float Scale { get; set; } = 1f;

    internal static bool Overlay { get; set; }
}
