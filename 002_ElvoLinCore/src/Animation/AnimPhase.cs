using Quaternion = ElvoLin.Core.Math.Quaternion;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Runtime phase: a target pose keyed by bone name plus the fraction of the clip's total
/// duration this phase spans and the easing function to apply to t ∈ [0,1].
///
/// The split is between value data (this record-like class) and behavior
/// (<see cref="AnimController"/>).
/// </summary>
public sealed class AnimPhase
{
    public AnimPhase(
        IReadOnlyDictionary<string, BoneTarget> pose,
        float fraction,
        Func<float, float> ease,
        string? targetStanceName = null)
    {
        // Pose is stored as given and is empty when the stance did not resolve.
        Pose = pose;
        Fraction = fraction;
        Ease = ease;
        TargetStanceName = targetStanceName;
    }
    public IReadOnlyDictionary<string, BoneTarget> Pose { get; }

    /// <summary>Fraction (0..1) of the clip's total duration this phase consumes.</summary>
    public float Fraction { get; }

    /// <summary>
    /// The controller always calls Ease with t clamped to [0,1]; Fraction is not checked here.
    /// </summary>
    public Func<float, float> Ease { get; }

    /// <summary>
    /// Original stance name used to compile <see cref="Pose"/>. Useful for runtime introspection
    /// and debugging; poses themselves stay raw.
    /// </summary>
    public string? TargetStanceName { get; }
}
