using System;
using System.Collections.Generic;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Invariants a pose must satisfy — not per-asset assertions.
/// Every bound is a share of the rig's own arm reach, and elbow
/// angles are wrap-normalised.
/// </summary>
public static class RigPoseInvariants
{
    /// <summary>World joint of a bone by its name (r_hand...);
    /// false when the pose has no such bone.</summary>
    public static bool TryJoint(IReadOnlyList<RigPoseBone> pose,
        string name, out Joint joint)
    {
        // Matching ignores case, and the first bone with the name wins.
        foreach (var b in pose)
            if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                joint = new Joint(b.WorldX, b.WorldY);
                return true;
            }
        joint = default;
        return false;
    }

    public readonly record struct Joint(float X, float Y);

    public static float Distance(Joint a, Joint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Degrees fall in (-180, 180]. Zero points along +X, which these checks treat as forward.
    /// </summary>
    public static float DirectionDegrees(Joint from, Joint to) =>
        MathF.Atan2(to.Y - from.Y, to.X - from.X) * 180f / MathF.PI;

    /// <summary>The arm's reach from the rest pose's own segment
    /// lengths. Every extension bound here is a share of it.</summary>
    public static float Reach(IReadOnlyList<RigPoseBone> rest, char side = 'r') =>
        Segment(rest, side, "shoulder", "arm")
        + Segment(rest, side, "arm", "frontarm")
        + Segment(rest, side, "frontarm", "hand");

    /// <summary>Half the shoulder span — where the arms hang at idle.</summary>
    public static float ShoulderHalfWidth(IReadOnlyList<RigPoseBone> rest)
    {
        // The half span is the left shoulder's distance from Y = 0. It is 0 when the rest pose has
        // no left shoulder.
        if (!TryJoint(rest, "l_shoulder", out var l)) return 0f;
        return MathF.Abs(l.Y);
    }

    /// <summary>The blade's direction from hand to grip, in degrees;
    /// zero when either joint is missing.</summary>
    public static float BladeDegrees(IReadOnlyList<RigPoseBone> pose, char side = 'r') =>
        TryJoint(pose, $"{side}_hand", out var hand)
        && TryJoint(pose, $"{side}_grip", out var grip)
            ? DirectionDegrees(hand, grip) : 0f;

    /// <summary>The hand that goes forward in this pose — the one
    /// further along X, the right on a tie or when the left is
    /// missing.</summary>
    public static bool TryStrikingHand(IReadOnlyList<RigPoseBone> pose,
        out char side, out Joint hand)
    {
        var left = TryJoint(pose, "l_hand", out var l);
        var right = TryJoint(pose, "r_hand", out var r);
        // When neither hand exists, the right side is picked with a default joint, and the return
        // value is false.
        side = left && (!right || r.X < l.X) ? 'l' : 'r';
        hand = side == 'r' ? r : l;
        return left | right;
    }

    /// <summary>How far a forearm bends at the elbow from the upper
    /// arm's own line, in degrees.</summary>
    public static float ElbowBendDegrees(IReadOnlyList<RigPoseBone> pose, char side)
    {
        if (!TryJoint(pose, $"{side}_shoulder", out var shoulder)
            || !TryJoint(pose, $"{side}_arm", out var elbow)
            || !TryJoint(pose, $"{side}_frontarm", out var wrist))
            return 0;
        // A straight arm gives 0. The result lies in [0, 180] as long as Wrap maps the difference
        // into ±180.
        return MathF.Abs(global::Talnodor.TopDown.Core.FacingSmoother.Wrap(
            DirectionDegrees(elbow, wrist) - DirectionDegrees(shoulder, elbow)));
    }

    /// <summary>Null when the pose is fine.</summary>
    public static string? Check(RigPoseKind kind, string family,
        IReadOnlyList<RigPoseBone> pose, IReadOnlyList<RigPoseBone> rest)
    {
        // Reach is measured on the right arm. A rest pose without those bones gives 0, and then no
        // pose is checked.
        var reach = Reach(rest);
        if (reach <= 0f) return null;

        switch (kind)
        {
            case RigPoseKind.Idle:
            case RigPoseKind.Walk:
            case RigPoseKind.Run:
                {
                    // Locomotion is a posture, not a shape: each hand
                    // must stay near the body, roughly where the rest
                    // rig puts it.
                    var sideLimit = ShoulderHalfWidth(rest);
                    foreach (var s in "lr")
                    {
                        if (!TryJoint(pose, $"{s}_hand", out var h)) continue;
                        // Example: reach 100 and sideLimit 20 allow X in [-25, 110] and |Y| up to
                        // 80.
                        if (h.X < -0.25f * reach || h.X > 1.1f * reach
                            || MathF.Abs(h.Y) > sideLimit + 0.6f * reach)
                            return $"{s} hand strays from the body";
                    }
                    // A side missing any arm joint reads as a 0-degree bend and so fails this
                    // check.
                    if (family != "bow")
                    {
                        // Outside the bow family each elbow keeps a bend
                        // of at least 45 degrees.
                        foreach (var s in "lr")
                            if (ElbowBendDegrees(pose, s) < 45f)
                                return $"{s} elbow is open";
                    }
                    return null;
                }
            case RigPoseKind.Hit:
                {
                    // Missing left hand or grip joints read as 0 degrees, which passes.
                    if (family == "bow")
                    {
                        // The bow in the left hand points forward.
                        return MathF.Abs(BladeDegrees(pose, 'l')) > 30f
                            ? "the bow does not point forward" : null;
                    }
                    // The striking hand must reach forward.
                    if (!TryStrikingHand(pose, out var side, out var hand)
                        || hand.X < 0.45f * reach)
                        return "the strike does not reach forward";

                    // A wielded weapon in the right hand points forward.
                    if (!WeaponFamily.IsWielded(family)) return null;
                    // The blade is always read on the right side, whichever hand strikes.
                    return MathF.Abs(BladeDegrees(pose, 'r')) > 70f
                        ? "the weapon does not point forward" : null;
                }
            case RigPoseKind.BowHold:
                {
                    // The bow arm is nearly straight.
                    if (!TryJoint(pose, "l_shoulder", out var ls)
                        || !TryJoint(pose, "l_frontarm", out var lf))
                        return null;
                    // Example: left segments of 30 and 30 require the shoulder-to-wrist distance
                    // to be at least 51. A rest pose lacking left bones makes the limit 0, so this
                    // check passes.
                    var lmax = Segment(rest, 'l', "shoulder", "arm")
                        + Segment(rest, 'l', "arm", "frontarm");
                    if (Distance(ls, lf) < 0.85f * lmax)
                        return "the bow arm is not extended";
                    // And it reaches forward of the shoulder.
                    return lf.X > ls.X ? null : "the bow arm does not reach forward";
                }
        }
        // Other pose kinds carry no invariants.
        return null;
    }

    /// <summary>
    /// A missing joint at either end adds 0 to a length.
    /// </summary>
    private static float Segment(IReadOnlyList<RigPoseBone> pose, char side,
        string from, string to) =>
        TryJoint(pose, $"{side}_{from}", out var a)
        && TryJoint(pose, $"{side}_{to}", out var b)
            ? Distance(a, b) : 0f;
}
