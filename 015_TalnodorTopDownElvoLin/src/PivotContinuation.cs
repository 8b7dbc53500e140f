using ElvoLin.Core.IK;
using ElvoLin.Core.Math;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// The pivot's side of a plane is unstable only when the pivot is collinear with its endpoints. Thereafter
/// the last reliable pivot and reference locations complete the signal deterministically.
/// </summary>
public sealed class PivotContinuation
{
    public float ReliableSide { get; private set; } = float.NaN;
    public Vec3 PlaneNormal { get; private set; } = Vec3.UnitZ;
    public RelativeAxisSide ReliableRelation { get; private set; }

    /// <summary>
    /// The reference's travel from the start end, frozen at the last reliable pose.
    /// </summary>
    public Vec3? ReliableReferenceOffset { get; private set; }

    public void Commit(Vec3 start, Vec3 pivot, Vec3 end, Vec3 reference, Vec3 planeNormal)
    {
        var side = PivotRelationSignal.SignedSideOfAxis(start, pivot, end, planeNormal);
        // Sides within 0.04 of zero count as near-collinear and keep the previous side and normal.
        // ReliableSide stays NaN until the first clear bend.
        if (float.IsFinite(side) && MathF.Abs(side) > 0.04f)
        {
            ReliableSide = side;
            PlaneNormal = planeNormal / planeNormal.Length();
        }
        var relation = PivotRelationSignal.ClassifyRelative(start, pivot, end, reference, planeNormal, 0.04f);
        // Only forward or backward results replace the stored relation and offset. Any other
        // classification leaves the last reliable values in place.
        if (relation is RelativeAxisSide.ReferenceForward or RelativeAxisSide.ReferenceBackward)
        {
            ReliableRelation = relation;
            ReliableReferenceOffset = reference - start;
        }
    }

    public void Reset()
    {
        ReliableSide = float.NaN;
        ReliableRelation = RelativeAxisSide.Unknown;
        ReliableReferenceOffset = null;
        PlaneNormal = Vec3.UnitZ;
    }
}
