/*
 * Immutable records carrying the result of a skeleton proportion change: bone lengths, rig bounds,
 * contact clearances, root correction, diagnostics and poses before and after.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

public sealed record BoneLengthChange(string Parent, string Child, float Before, float After);
/// <summary>
/// Record equality compares these arrays by reference, so two bounds with identical values are
/// unequal.
/// </summary>
public sealed record RigBounds(float[] Min, float[] Max);
public sealed record ContactClearance(string Bone, float Before, float After);
public sealed record RigReferenceJoint(string Name, string Parent, float[] Position);

public sealed record SkeletonProportionResult(
    ElvoLinProject Project, IReadOnlyList<BoneLengthChange> Changes, RigBounds BeforeBounds, RigBounds AfterBounds,
    float[] RootCorrection, IReadOnlyList<ContactClearance> Contacts, bool RebuildContactState,
    IReadOnlyList<string> Diagnostics, IReadOnlyList<RigReferenceJoint> BeforePose, IReadOnlyList<RigReferenceJoint> AfterPose);
