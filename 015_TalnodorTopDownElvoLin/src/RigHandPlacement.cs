using System.Numerics;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>Geometry for attaching an object's authored grip to a hand.</summary>
public static class RigHandPlacement
{
    /// <summary>
    /// Converts the grip's world-space offset into each hand frame's own wrist-to-palm axes.
    /// The '-' palm/wrist ratio makes the minus-one right-hand mirror equal the left side.
    /// </summary>
    public static Vector2 GripOffset(ModularRigPart? hand, Vector2 wrist, Vector2 palm)
    {
        // A missing hand or missing wrist, palm or grasp landmark gives no offset.
        if (hand is null ||
            !hand.Landmarks.TryGetValue("wrist", out var wristLandmark) ||
            !hand.Landmarks.TryGetValue("palm", out var palmLandmark) ||
            !hand.Landmarks.TryGetValue("grasp", out var grasp))
        {
            return Vector2.Zero;
        }
        // The authored wrist-to-palm must point along +X and stay within half a pixel of level.
        // Its length converts authored pixels into world units.
        var length = palmLandmark.X - wristLandmark.X;
        if (length <= 0.001f || MathF.Abs(palmLandmark.Y - wristLandmark.Y) > 0.5f)
        {
            return Vector2.Zero;
        }
        // The author draws distal grip landmarks in a Mirror=false local frame. Process PSDs
        // deliberately use Mirror=true, whose image X is negated; the shared screen adapter performs
        // that conversion after rotation. Using the image frame here keeps the local X/Y pair
        // orthonormal and contains-hand identically, without a right-hand-only y-axis special case.
        var x = (palm - wrist) / length;
        // Y is X turned a quarter turn, negated for mirrored hands, so the pair stays orthonormal
        // on both sides.
        var y = new Vector2(x.Y, -x.X) * (hand.Mirror ? -1f : 1f);
        // For example, a grasp 4 authored pixels beyond the palm and level with it lands at 4 * x.
        return x * (grasp.X - palmLandmark.X) + y * (grasp.Y - palmLandmark.Y);
    }

    /// <summary>
    /// Transforms the hand's result-local grasp → support-grasp axis into the completed body/arm
    /// frame. This is the Sword/Greatsword/Bow rule: the hand owns first contact, the object owns
    /// its resulting handle axis; no world tangent is substituted for hand evidence.
    /// </summary>
    public static Vector2 ScreenAxisForHandle(ModularRigPart? hand, Vector2 handleAxis, bool left, bool support = false)
    {
        if (hand is not null && hand.Landmarks.TryGetValue("grasp", out var grasp))
        {
            // Support requests prefer supportGraspAxis and fall back to graspAxis when it is
            // absent.
            if (hand.Landmarks.TryGetValue(
                support && hand.Landmarks.ContainsKey("supportGraspAxis") ? "supportGraspAxis" :
                "graspAxis", out var axis))
            {
                var local = new Vector2(axis.X - grasp.X, (axis.Y - grasp.Y) * (hand.Mirror ? -1f : 1f));
                // A zero-length hand axis counts as unusable and drops to the perpendicular
                // fallback.
                if (local.LengthSquared() > 1e-8f)
                {
                    // Rotates the handle by the negative of the hand-axis angle. A local axis of
                    // (0, 1) turns a handle of (1, 0) into (0, -1).
                    var angle = -MathF.Atan2(local.Y, local.X);
                    return new Vector2(
                        handleAxis.X * MathF.Cos(angle) - handleAxis.Y * MathF.Sin(angle),
                        handleAxis.X * MathF.Sin(angle) + handleAxis.Y * MathF.Cos(angle));
                }
            }
        }
        // Fallback without a usable hand axis: a perpendicular to the handle, sided by hand.
        return left ? new Vector2(-handleAxis.Y, handleAxis.X) : new Vector2(handleAxis.Y, -handleAxis.X);
    }
}
