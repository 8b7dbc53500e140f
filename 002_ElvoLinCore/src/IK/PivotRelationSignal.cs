using ElvoLin.Core.Math;
namespace ElvoLin.Core.IK;

/// <summary>
/// A signed-side measurement around any endpoint-to-endpoint axis. Positive and negative belong to
/// the same unspecified local axis; a separate reference point defines the desired meaning.
/// </summary>
public static class PivotRelationSignal
{
    /// <summary>Side of <paramref name="point"/> around the start-to-end axis, in [-1, 1]; NaN when invalid.</summary>
    public static float SignedSideOfAxis(Vec3 start, Vec3 point, Vec3 end, Vec3 planeNormal)
    {
        // The sign flips if planeNormal is reversed or start and end are swapped.
        if (!TryPrepareFrame(start, end, planeNormal, out var normal, out var sideAxis)) return float.NaN;
        return SignedSideFromFrame(start, point, normal, sideAxis);
    }

    /// <summary>Classify side by geometry only; it never infers canvas or limb meaning.</summary>
    public static AxisSide Classify(Vec3 start, Vec3 point, Vec3 end, Vec3 planeNormal, float onAxisTolerance = 0.02f)
    {
        if (!ValidTolerance(onAxisTolerance)) return AxisSide.Unknown;
        float signed = SignedSideOfAxis(start, point, end, planeNormal);
        if (!float.IsFinite(signed)) return AxisSide.Unknown;
        if (MathF.Abs(signed) <= onAxisTolerance) return AxisSide.OnAxis;
        return signed > 0f ? AxisSide.Positive : AxisSide.Negative;
    }

    /// <summary>
    /// Same-side/opposite-side relative to <paramref name="reference"/> using one shared local frame.
    /// This preserves inward=positive and outward=negative even when a drawer is reflected: both points
    /// use the same signed axis unless geometry itself places the pivot on the opposite side.
    /// </summary>
    public static RelativeAxisSide ClassifyRelative(Vec3 start, Vec3 pivot, Vec3 end, Vec3 reference,
        Vec3 planeNormal, float onAxisTolerance = 0.02f)
    {
        if (!ValidTolerance(onAxisTolerance)) return RelativeAxisSide.Unknown;
        if (!TryPrepareFrame(start, end, planeNormal, out var normal, out var sideAxis)) return RelativeAxisSide.Unknown;
        float referenceSide = SignedSideFromFrame(start, reference, normal, sideAxis);
        // A reference on the axis carries no side, so the relation cannot be decided and gives
        // Unknown rather than OnAxis.
        if (!float.IsFinite(referenceSide) || MathF.Abs(referenceSide) <= onAxisTolerance) return RelativeAxisSide.Unknown;
        float pivotSide = SignedSideFromFrame(start, pivot, normal, sideAxis);
        if (!float.IsFinite(pivotSide)) return RelativeAxisSide.Unknown;
        if (MathF.Abs(pivotSide) <= onAxisTolerance) return RelativeAxisSide.OnAxis;
        // Only the signs are compared; how far each point sits off the axis does not matter.
        return MathF.Sign(pivotSide) == MathF.Sign(referenceSide)
            ? RelativeAxisSide.SameSideAsReference
            : RelativeAxisSide.OppositeSideFromReference;
    }

    /// <summary>
    /// The frame is the unit normal plus a side axis, normal × in-plane axis direction, so it lies
    /// in the plane and is perpendicular to the axis.
    /// </summary>
    private static bool TryPrepareFrame(Vec3 start, Vec3 end, Vec3 planeNormal, out Vec3 normal, out Vec3 sideAxis)
    {
        normal = sideAxis = Vec3.Zero;
        if (!Finite(start) || !Finite(end) || !Finite(planeNormal)) return false;
        float normalLength = planeNormal.Length();
        if (!float.IsFinite(normalLength) || normalLength < 1e-8f) return false;
        normal = planeNormal / normalLength;
        var axis = end - start;
        float axisLength = axis.Length();
        if (!float.IsFinite(axisLength) || axisLength < 1e-8f) return false;
        var flat = axis - normal * Vec3.Dot(axis, normal);
        float flatLength = flat.Length();
        // The threshold is relative, so an axis nearly parallel to the normal fails at any scale.
        if (!float.IsFinite(flatLength) || flatLength < MathF.Max(1e-8f, axisLength * 1e-6f)) return false;
        sideAxis = Vec3.Cross(normal, flat / flatLength);
        return Finite(sideAxis);
    }

    /// <summary>
    /// Returns the cosine between the side axis and the in-plane offset. A point along the axis
    /// gives 0, a perpendicular one ±1, independent of distance.
    /// </summary>
    private static float SignedSideFromFrame(Vec3 start, Vec3 point, Vec3 normal, Vec3 sideAxis)
    {
        if (!Finite(point)) return float.NaN;
        var offset = point - start;
        float distance = offset.Length();
        if (!float.IsFinite(distance) || distance < 1e-8f) return float.NaN;
        var flatOffset = offset - normal * Vec3.Dot(offset, normal);
        float flatDistance = flatOffset.Length();
        // A point at start, or lying along the normal from it, has no in-plane direction and gives
        // NaN.
        if (!float.IsFinite(flatDistance) || flatDistance < MathF.Max(1e-8f, distance * 1e-6f)) return float.NaN;
        float value = Vec3.Dot(sideAxis, flatOffset) / flatDistance;
        // The clamp absorbs rounding that lands slightly beyond ±1.
        return float.IsFinite(value) ? System.Math.Clamp(value, -1f, 1f) : float.NaN;
    }
    private static bool ValidTolerance(float value) => float.IsFinite(value) && value >= 0f && value < 1f;
    private static bool Finite(Vec3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
