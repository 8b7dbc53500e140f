using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Shapes an authored pose with the body layer: the body turns toward its gait, idle or swing
/// twist (recorded in <see cref="RigPoseFrame.BodyTwistDegrees"/>), then the head is carried
/// over the turned body.
/// </summary>
public static class NaturalPose
{
    public static RigPoseFrame Apply(RigPoseFrame frame, IReadOnlyDictionary<string, int> indices,
        CharacterPresentationState state, CharacterPresentationProfile presentation, ClipChoice clip, SwingSample? swing)
    {
        var motion = presentation.Motion;
        if (!motion.Enabled || !BodyMotion.Applies(indices)) return frame;
        // A drawn bow aims with the whole body, so it takes no swing twist.
        bool ranged = clip.Preferred.Contains("bow", StringComparison.Ordinal);
        float twist = BodyMotion.TargetTwist(frame, indices, in state, motion, clip, swing, false, ranged);
        var turned = BodyMotion.Turn(frame, indices, twist);
        var (forward, yaw) = BodyMotion.Head(in state, motion, clip, swing, BodyMotion.Reach(turned, indices));
        return BodyMotion.MoveHead(turned, indices, forward, yaw);
    }
}
