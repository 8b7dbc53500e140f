/*
 * Plain data records describing an inspected motion source: its animations with their durations
 * and channel counts, its joint hierarchy by name, and how those joints line up with a target
 * rig's bones.
 */
namespace ElvoLin.Core.Interop;

public sealed class MotionSourceAnimation
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public float DurationSeconds { get; init; }
    public int ChannelCount { get; init; }
    public int AnimatedJointCount { get; init; }
}

public sealed class MotionSourceJoint
{
    public required string Name { get; init; }

    /// <summary>Nearest ancestral joint. Null only for the skeleton roots.</summary>
    public string? Parent { get; init; }
}

public sealed class MotionSourceInspection
{
    public required List<MotionSourceAnimation> Animations { get; init; }
    public required List<MotionSourceJoint> SourceJoints { get; init; }
    /// <summary>
    /// Same type HumanoidBoneMapResolver.Resolve returns, whose ByName table maps target bone names
    /// to the matched source joint names.
    /// </summary>
    public required BoneMapConfig ResolvedMap { get; init; }
    public required List<string> MappedTargetBones { get; init; }
    public required List<string> UnmappedTargetBones { get; init; }
    public required List<string> UnusedSourceJoints { get; init; }
    public float SuggestedTranslationScale { get; init; }
}
