using ElvoLin.Core.Quality;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// One posed frame with the facts ElvoLin QualityLab needs around the base pose scorer.
/// </summary>
public sealed record RigPoseQualitySample(
    double Seconds,
    RigPoseFrame Frame,
    string Phase = "",
    bool ResetHistory = false,
    IReadOnlyDictionary<string, QualityContact>? Contacts = null,
    IReadOnlyDictionary<string, QualitySurface>? Surfaces = null)
{
    /// <summary>
    /// This defaults to true, so a sample claims rotations unless an initializer says otherwise.
    /// </summary>
    public bool RotationsAvailable { get; init; } = true;
}
