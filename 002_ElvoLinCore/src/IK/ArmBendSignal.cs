/*
 * Classifies an arm bend by multiplying PivotRelationSignal's side value by the caller's side
 * sign. Sides +1 and -1 give mirrored readings, and any other side value yields NaN, which
 * Classify reports as Unknown.
 */
using ElvoLin.Core.Math;
namespace ElvoLin.Core.IK;

/// <summary>Compatibility wrapper: use the side-neutral <see cref="PivotRelationSignal"/> for new code.</summary>
[Obsolete("Use PivotRelationSignal with an independent reference point for new animation checks.")]
public static class ArmBendSignal
{
    /// <summary>Positive toward body/pole; negative away from body; NaN when invalid.</summary>
    public static float SignedPole(Vec3 shoulder, Vec3 elbow, Vec3 wrist, Vec3 planeNormal, int side)
        => (side == -1 || side == 1) ? side * PivotRelationSignal.SignedSideOfAxis(shoulder, elbow, wrist, planeNormal) : float.NaN;

    public static ArmBendDirection Classify(Vec3 shoulder, Vec3 elbow, Vec3 wrist, Vec3 planeNormal, int side,
        float straightTolerance = 0.02f)
    {
        if (!float.IsFinite(straightTolerance) || straightTolerance < 0f || straightTolerance >= 1f) return ArmBendDirection.Unknown;
        float signed = SignedPole(shoulder, elbow, wrist, planeNormal, side);
        if (!float.IsFinite(signed)) return ArmBendDirection.Unknown;
        // With the default tolerance of 0.02, a signed value of 0.015 is Straight, 0.05 is Inward
        // and -0.05 is Outward.
        if (MathF.Abs(signed) <= straightTolerance) return ArmBendDirection.Straight;
        return signed > 0f ? ArmBendDirection.Inward : ArmBendDirection.Outward;
    }
}
