/*
 * Describes one phase of a clip read-only: the target bone pose, the phase's share of clip
 * duration, an easing function applied to linear progress, and an optional stance label.
 */
namespace ElvoLin.Core.Animation;

public sealed class AnimPhase
{
    public AnimPhase(
        IReadOnlyDictionary<string, BoneTarget> pose,
        float fraction,
        Func<float, float> ease,
        string? targetStanceName = null)
    {
        Pose = pose;
        Fraction = fraction;
        Ease = ease;
        TargetStanceName = targetStanceName;
    }

    public IReadOnlyDictionary<string, BoneTarget> Pose { get; }

    public float Fraction { get; }

    public Func<float, float> Ease { get; }

    public string? TargetStanceName { get; }
}
