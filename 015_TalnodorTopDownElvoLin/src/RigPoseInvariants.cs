using ElvoLin.Core;
using ElvoLin.Core.IK;
using ElvoLin.Core.Math;
using Talnodor.TopDown.Core;
using Aldeto = Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Where the authored rig puts a pose, beside what was drawn.
/// </summary>
public static class RigPoseInvariants
{
    static readonly string[] ArmJoints = ["shoulder", "arm", "frontarm", "hand"];

    /// <summary>
    /// A named joint in the pose's own space.
    /// </summary>
    public readonly record struct Joint(float X, float Y);

    /// <summary>
    /// A joint off the pose by name.
    /// </summary>
    public static bool TryJoint(IReadOnlyList<RigPoseBone> pose,
        string name, out Joint joint)
    {
        // The first bone with the name wins, and the match is ordinal, so case matters.
        foreach (var bone in pose)
        {
            if (string.Equals(bone.Name, name, StringComparison.Ordinal))
            {
                joint = new Joint(bone.WorldX, bone.WorldY);
                return true;
            }
        }
        joint = default;
        return false;
    }

    /// <summary>
    /// Where two joints part.
    /// </summary>
    public static float Distance(Joint a, Joint b)
        => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Which way a segment points, in degrees.
    /// </summary>
    public static float DirectionDegrees(Joint from, Joint to)
        => MathF.Atan2(to.Y - from.Y, to.X - from.X) * 180f / MathF.PI;

    /// <summary>
    /// How far one hand reaches from its shoulder, each segment measured on its own.
    /// </summary>
    public static float Reach(IReadOnlyList<RigPoseBone> rest, char side = 'r')
        => Segment(rest, side, "shoulder", "arm")
            + Segment(rest, side, "arm", "frontarm")
            + Segment(rest, side, "frontarm", "hand");

    /// <summary>
    /// How far the shoulders stand apart, to either side of the body's centre.
    /// </summary>
    public static float ShoulderHalfWidth(IReadOnlyList<RigPoseBone> rest)
        => TryJoint(rest, "l_shoulder", out var shoulder) ? MathF.Abs(shoulder.Y) : 0f;

    /// <summary>
    /// Which way the blade lies, from hand to grip, in degrees.
    /// </summary>
    public static float BladeDegrees(IReadOnlyList<RigPoseBone> pose, char side = 'r')
        => TryJoint(pose, $"{side}_hand", out var hand)
           && TryJoint(pose, $"{side}_grip", out var grip)
            ? DirectionDegrees(hand, grip)
            : 0f;

    /// <summary>
    /// The hand a swing carries, and which arm it is.
    /// </summary>
    /// <remarks>
    /// The arm that stretches farther forward is the one the swing carries, so it is the
    /// one checked.
    /// </remarks>
    public static bool TryStrikingHand(IReadOnlyList<RigPoseBone> pose, out char side, out Joint hand)
    {
        // On equal X the right hand is taken; the left is taken only when the right is missing or
        // strictly farther forward. With neither hand, this returns false and hand is default.
        var left = TryJoint(pose, "l_hand", out var l);
        var right = TryJoint(pose, "r_hand", out var r);
        (side, hand) = left && (!right || r.X < l.X) ? ('l', l) : ('r', r);
        return left || right;
    }

    /// <summary>
    /// The hand a swing carries, for a family whose weapon is in the other one.
    /// </summary>
    /// <remarks>
    /// When <see cref="Aldeto.WeaponFamily.IsWielded(string)"/> holds for the family,
    /// the wielding hand is asked instead of taking the farther-forward hand: the left
    /// one for a bow, the right one otherwise.
    /// </remarks>
    public static bool TryStrikingHand(IReadOnlyList<RigPoseBone> pose, string family,
        out char side, out Joint hand)
    {
        if (!Aldeto.WeaponFamily.IsWielded(family))
            return TryStrikingHand(pose, out side, out hand);
        // The side is set even when that hand is missing and false is returned.
        side = family == "bow" ? 'l' : 'r';
        return TryJoint(pose, $"{side}_hand", out hand);
    }

    /// <summary>
    /// How much an arm is bent, in degrees between upper arm and forearm.
    /// </summary>
    public static float ElbowBendDegrees(IReadOnlyList<RigPoseBone> pose, char side)
    {
        if (!TryJoint(pose, $"{side}_shoulder", out var shoulder)
            || !TryJoint(pose, $"{side}_arm", out var elbow)
            || !TryJoint(pose, $"{side}_frontarm", out var wrist))
            return 0f;
        return MathF.Abs(FacingSmoother.Wrap(
            DirectionDegrees(elbow, wrist) - DirectionDegrees(shoulder, elbow)));
    }

    /// <summary>
    /// Which side the elbow lies on relative to the arm and the body,
    /// through <see cref="PivotRelationSignal.ClassifyRelative(Vec3, Vec3, Vec3, Vec3, Vec3, float)"/>.
    /// </summary>
    public static RelativeAxisSide ElbowSide(IReadOnlyList<RigPoseBone> pose, char side)
    {
        // Any missing joint, body included, gives the default side.
        if (TryJoint(pose, $"{side}_shoulder", out var shoulder)
            && TryJoint(pose, $"{side}_arm", out var elbow)
            && TryJoint(pose, $"{side}_frontarm", out var wrist)
            && TryJoint(pose, "body", out var body))
        {
            return PivotRelationSignal.ClassifyRelative(
                V(shoulder), V(elbow), V(wrist), V(body), Vec3.UnitZ, 0.02f);
        }
        return default;
    }

    /// <summary>
    /// Why this drawing fails, or null when it passes or nothing this check covers applies.
    /// </summary>
    public static string? Check(
        RigPoseKind kind, string family,
        IReadOnlyList<RigPoseBone> pose, IReadOnlyList<RigPoseBone> rest)
    {
        var finding = Evaluate(kind, family, pose, rest);
        // Pass and not_applicable both map to null, so callers can tell unknown from fail only by
        // the prefix.
        return finding.Verdict switch
        {
            "fail" => finding.Reason,
            "unknown" => $"unknown: {finding.Reason}",
            _ => null,
        };
    }

    /// <summary>
    /// The verdict on the pose's invariants against the rest pose.
    /// </summary>
    public static RigPoseFinding Evaluate(
        RigPoseKind kind, string family,
        IReadOnlyList<RigPoseBone> pose, IReadOnlyList<RigPoseBone> rest)
    {
        if (kind == RigPoseKind.None)
            return RigPoseFinding.NotApplicable;

        // A rig with no arm joints on either side has nothing to check. Only past this point is a
        // measurable right arm demanded.
        var anyArm = false;
        foreach (var side in "lr")
            foreach (var part in ArmJoints)
                anyArm |= TryJoint(rest, $"{side}_{part}", out _);
        if (!anyArm)
            return RigPoseFinding.NotApplicable;

        // Reach adds each segment on its own, so a missing joint only drops one segment. HasArm is
        // what requires shoulder, arm and frontarm to exist.
        var armLength = Reach(rest, 'r');
        if (armLength <= 0f || !HasArm(rest, 'r'))
            return RigPoseFinding.Unknown("the rest pose has no measurable right arm");

        switch (kind)
        {
            case RigPoseKind.Idle or RigPoseKind.Walk or RigPoseKind.Run:
            {
                // ShoulderHalfWidth gives 0 when l_shoulder is missing, which would quietly narrow
                // the sideways bound, so the missing joint is reported instead.
                if (!TryJoint(rest, "l_shoulder", out var lShoulder))
                    return RigPoseFinding.Unknown("the rest pose has no l_shoulder");
                var halfWidth = ShoulderHalfWidth(rest);
                foreach (var side in "lr")
                {
                    if (!TryJoint(pose, $"{side}_hand", out var hand))
                        return RigPoseFinding.Unknown($"the pose has no {side}_hand");
                    // With an arm length of 10 and a half width of 4, a hand passes when X lies in
                    // [-2.5, 11] and |Y| is at most 10.
                    if (hand.X < -0.25f * armLength
                        || hand.X > 1.10f * armLength
                        || MathF.Abs(hand.Y) > halfWidth + 0.6f * armLength)
                    {
                        return RigPoseFinding.Fail($"{side} hand strays from the body");
                    }
                }
                // Bow rigs skip the elbow bend check for idle, walk and run.
                if (family != "bow")
                {
                    foreach (var side in "lr")
                    {
                        // ElbowBendDegrees returns 0 for a missing joint, which would read as an
                        // open elbow, so the joints are checked first.
                        if (!HasArm(pose, side))
                            return RigPoseFinding.Unknown($"the pose has no measurable {side} elbow");
                        if (ElbowBendDegrees(pose, side) < 30f)
                            return RigPoseFinding.Fail($"{side} elbow is open");
                    }
                }
                return RigPoseFinding.Pass;
            }
            // This guarded case must stay above the plain Hit case, because a switch takes the
            // first case that matches and a bow would otherwise be checked as a swing.
            case RigPoseKind.Hit when family == "bow":
            {
                if (!TryJoint(pose, "l_hand", out _) || !TryJoint(pose, "l_grip", out _))
                    return RigPoseFinding.Unknown("the pose has no l_hand or l_grip");
                // The bow must lie within 30 degrees either side of forward, measured from l_hand
                // to l_grip.
                return MathF.Abs(BladeDegrees(pose, 'l')) > 30f
                    ? RigPoseFinding.Fail("the bow does not point forward")
                    : RigPoseFinding.Pass;
            }
            case RigPoseKind.Hit:
            {
                // These families always take the farther-forward hand. Every other family may be
                // sent to the hand that wields its weapon.
                var foundStrikingHand = family == "greatsword" || family == "axe"
                               || family == "spear" || family == "staff"
                               || family == "crossbow"
                    ? TryStrikingHand(pose, out var wieldingSide, out var strikingHand)
                    : TryStrikingHand(pose, family, out wieldingSide, out strikingHand);
                if (!foundStrikingHand)
                    return RigPoseFinding.Unknown("the pose has no striking hand");
                // Positive X is forward throughout this class. With an arm length of 10, the
                // striking hand needs an X of at least 4.5.
                if (strikingHand.X < 0.45f * armLength)
                    return RigPoseFinding.Fail("the strike does not reach forward");
                if (!Aldeto.WeaponFamily.IsWielded(family))
                    return RigPoseFinding.Pass;
                // The blade is measured on the right hand only, and it may lie up to 70 degrees
                // either side of forward.
                if (!TryJoint(pose, "r_hand", out _) || !TryJoint(pose, "r_grip", out _))
                    return RigPoseFinding.Unknown("the pose has no r_hand or r_grip");
                return MathF.Abs(BladeDegrees(pose, 'r')) <= 70f
                    ? RigPoseFinding.Pass
                    : RigPoseFinding.Fail("the weapon does not point forward");
            }
            case RigPoseKind.BowHold:
            {
                if (!TryJoint(pose, "l_shoulder", out var shoulder)
                    || !TryJoint(pose, "l_frontarm", out var front))
                    return RigPoseFinding.Unknown("the pose has no l_shoulder or l_frontarm");
                // The bow arm is measured from shoulder to frontarm, leaving out the hand.
                // Segments of 6 and 5 give 11, so the pose needs at least 9.35.
                var bowArm = Segment(rest, 'l', "shoulder", "arm")
                             + Segment(rest, 'l', "arm", "frontarm");
                if (bowArm <= 0f)
                    return RigPoseFinding.Unknown("the rest pose has no measurable left arm");
                if (Distance(shoulder, front) < 0.85f * bowArm)
                    return RigPoseFinding.Fail("the bow arm is not extended");
                // A frontarm level with the shoulder counts as not reaching forward.
                return front.X <= shoulder.X
                    ? RigPoseFinding.Fail("the bow arm does not reach forward")
                    : RigPoseFinding.Pass;
            }
            default:
                return RigPoseFinding.NotApplicable;
        }
    }

    /// <summary>
    /// The hand is not required here.
    /// </summary>
    static bool HasArm(IReadOnlyList<RigPoseBone> pose, char side)
        => TryJoint(pose, $"{side}_shoulder", out _)
           && TryJoint(pose, $"{side}_arm", out _)
           && TryJoint(pose, $"{side}_frontarm", out _);

    /// <summary>
    /// Poses are flat, so joints are lifted to 3D with Z fixed at zero.
    /// </summary>
    static Vec3 V(Joint joint) => new(joint.X, joint.Y, 0f);

    /// <summary>
    /// A missing joint yields 0 rather than failing, so callers must check the length or the joints
    /// themselves.
    /// </summary>
    static float Segment(IReadOnlyList<RigPoseBone> pose, char side, string from, string to)
    {
        if (!TryJoint(pose, $"{side}_{from}", out var a)
            || !TryJoint(pose, $"{side}_{to}", out var b))
            return 0f;
        return Distance(a, b);
    }
}
