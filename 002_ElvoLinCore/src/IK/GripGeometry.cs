/*
 * Hand geometry helpers. PalmSeat extends the elbow-to-wrist line past the wrist by a forearm
 * fraction, and WristFromPalm inverts it whenever the fraction is above -1. For example, with a
 * fraction of 0.25, an elbow at 0 and a wrist at 1 give a palm at 1.25, and 1.25 / 1.25 maps back
 * to 1. TryResolveKnuckleAxis projects candidate directions perpendicular to the blade, and
 * ClampWristRotation limits an angle around a neutral value.
 */
using ElvoLin.Core.Math;
namespace ElvoLin.Core.IK;
public static class GripGeometry
{
    /// <summary>Place the palm seat beyond a rigid wrist along the elbow-to-wrist segment.</summary>
    public static Vec3 PalmSeat(Vec3 wrist, Vec3 elbow, float forearmFraction)
        => IsFinite(wrist - elbow) && float.IsFinite(forearmFraction)
            ? wrist + (wrist - elbow) * forearmFraction
            : wrist;

    /// <summary>Convert the palm/knuckle curve point back to the rigid wrist joint for completed-pose validation.</summary>
    public static Vec3 WristFromPalm(Vec3 elbow, Vec3 palm, float forearmFraction)
        => IsFinite(palm - elbow) && float.IsFinite(forearmFraction) && forearmFraction > -1f
            ? elbow + (palm - elbow) / (1f + forearmFraction) : palm;

    /// <summary>
    /// The forearm, the previous axis, chestDown, -Y and +X are tried in that order, and the first
    /// one not parallel to the blade wins. A non-finite or near-zero blade returns false with axis
    /// -Y.
    /// </summary>
    public static bool TryResolveKnuckleAxis(Vec3 blade, Vec3 forearm, Vec3? previous, Vec3 chestDown, out Vec3 axis)
    {
        axis = -Vec3.UnitY;
        if (!IsFinite(blade) || blade.LengthSquared() < 0.00000001f) return false;
        var normal = blade.Normalized();
        if (Project(forearm, normal, out axis)) return true;
        if (previous is { } before && Project(before, normal, out axis)) return true;
        return Project(chestDown, normal, out axis) || Project(-Vec3.UnitY, normal, out axis) ||
               Project(Vec3.UnitX, normal, out axis);
    }

    /// <summary>Clamp a circular signed angle around a neutral angle.</summary>
    public static float ClampWristRotation(float neutralRadians, float desiredRadians, float limitRadians)
    {
        if (!float.IsFinite(neutralRadians)) return 0f;
        if (!float.IsFinite(desiredRadians) || !float.IsFinite(limitRadians)) return neutralRadians;
        // The difference is wrapped into (-π, π]. For neutral 0, desired 3π/2 and limit π/4, delta
        // becomes -π/2 and the result is -π/4.
        float delta = MathF.Atan2(MathF.Sin(desiredRadians - neutralRadians), MathF.Cos(desiredRadians - neutralRadians));
        float limit = System.Math.Clamp(limitRadians, 0f, MathF.PI);
        return neutralRadians + System.Math.Clamp(delta, -limit, limit);
    }

    private static bool Project(Vec3 candidate, Vec3 direction, out Vec3 result)
    {
        result = -Vec3.UnitY;
        if (!IsFinite(candidate) || candidate.LengthSquared() < 0.00000001f) return false;
        var normalCandidate = candidate.Normalized();
        var projected = normalCandidate - direction * Vec3.Dot(normalCandidate, direction);
        // A projection shorter than 1e-3 means the candidate is nearly parallel to the direction,
        // so the next candidate is tried.
        if (projected.LengthSquared() < 0.000001f) return false;
        result = projected.Normalized();
        return true;
    }
    private static bool IsFinite(Vec3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
