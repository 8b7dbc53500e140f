namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// One posed figure in top-down model metres: X forward, Y toward the figure's left. Bones keep
/// the rig's bone order, so a bone index from <see cref="ElvoLinRigAdapter.BoneIndices"/> addresses
/// this list directly.
/// </summary>
public sealed record RigPoseFrame(IReadOnlyList<RigPoseBone> Bones, IReadOnlyList<RigAssetSlot> Attachments)
{
    /// <summary>Set by the painter for frames it posed for an actor; null for direct samples.</summary>
    public int? ActorId { get; init; }
    public long FrameSequence { get; init; }
    public float DeltaSeconds { get; init; }
    public double? EvaluationSeconds { get; init; }
    public float BodyTwistDegrees { get; init; }
    /// <summary>Lift of the figure above the ground in radii, e.g. during a jump.</summary>
    public float VirtualHeight { get; init; }
    public float LeftWeaponScale { get; init; } = 1f;
    public float RightWeaponScale { get; init; } = 1f;
    public bool IsBlending { get; init; }
    public bool BlendFromCommittedAction { get; init; }
}
