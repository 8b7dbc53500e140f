/*
 * Computes a procedural body twist and head motion and applies them on top of a sampled rig pose.
 * TargetTwist picks a desired twist from hand positions during a swing, or from gait and idle sway
 * otherwise. Step eases a persisted BodyTwistState toward that twist with a damped spring. Turn
 * rotates the body bone and carries the arm chain around the body's world position. Head yields a
 * lean and a yaw, which MoveHead writes into the head bone. Turn and MoveHead return a new frame
 * with a copied bone array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;

namespace Talnodor.TopDown.ElvoLin;

/// <summary>
/// Kinematic body layer. It turns the body bone and carries its shoulder-
/// anchored children, then composites head carriage over that body frame.
/// </summary>
public static class BodyMotion
{
    private const float Tau = MathF.Tau;

    /// <summary>
    /// These are the arm-chain bones that Turn orbits around the body; names missing from the index
    /// map are skipped.
    /// </summary>
    private static readonly string[] Carried =
    {
        "l_shoulder", "l_arm", "l_frontarm", "l_hand", "l_grip",
        "r_shoulder", "r_arm", "r_frontarm", "r_hand", "r_grip"
    };

    /// <summary>
    /// Twist is only computed or applied when the body, both shoulders and both hands exist in the
    /// rig.
    /// </summary>
    public static bool Applies(IReadOnlyDictionary<string, int> indices) =>
        indices.ContainsKey("body") && indices.ContainsKey("l_shoulder") &&
        indices.ContainsKey("r_shoulder") && indices.ContainsKey("l_hand") &&
        indices.ContainsKey("r_hand");

    public static float TargetTwist(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        in CharacterPresentationState state,
        BodyMotionProfile motion,
        ClipChoice clip,
        SwingSample? swing,
        bool twoHanded,
        bool ranged)
    {
        if (!motion.Enabled || !Applies(indices)) return 0f;
        if (swing is SwingSample sample)
        {
            if (ranged) return 0f;
            float reach = Reach(frame, indices);
            // Dividing by the right arm length keeps the request independent of rig scale, and the
            // negated comparison also rejects a NaN reach.
            if (!(reach > 0f)) return 0f;
            var body = At(frame, indices, "body");
            var left = At(frame, indices, "l_hand") - body;
            var right = At(frame, indices, "r_hand") - body;
            float request = motion.SwingReachGain * (right.X - left.X) / reach +
                            motion.SwingSideGain * (left.Y + right.Y) * .5f / reach;
            // For two-handed weapons, add the sine of the blade angle (its Y over its length),
            // measured from the right hand to the grip and scaled by SwingBladeGain.
            if (twoHanded && indices.ContainsKey("r_grip"))
            {
                var blade = At(frame, indices, "r_grip") - At(frame, indices, "r_hand");
                if (blade.LengthSquared() > 1e-10f)
                    request += motion.SwingBladeGain * blade.Y / blade.Length();
            }
            float cap = Math.Clamp(motion.SwingTwistDegrees, 0f, 45f);
            request = Math.Clamp(request, -cap, cap);
            float current = YawDegrees(frame.Bones[indices["body"]]);
            float turn = Math.Clamp(motion.SwingBodyTurnDegrees, 0f, 120f);
            // Limits the request so that current yaw plus request stays within ±turn, while 0 is
            // always allowed; for example, with turn 90 and current 80 the request ranges from
            // -170 to +10.
            request = Math.Clamp(request, Math.Min(0f, -turn - current),
                Math.Max(0f, turn - current));
            return request * SwingShare(sample, motion);
        }

        // Gait weight applies while walking or running, or in an idle clip moving faster than
        // 0.01.
        float gait = clip.Gait is "walk" or "run" ||
                     (clip.Gait == "idle" && state.Speed > .01f)
            ? motion.Gait(state.Speed) : 0f;
        float twoHandedScale = twoHanded
            ? Math.Clamp(motion.TwoHandedTwistScale, 0f, 1f) : 1f;
        // Locomotion twist swings once per travel cycle, is capped at 30 degrees and is reduced
        // for two-handed weapons; idle sway fades as gait grows and repeats every 3.7 clock units,
        // offset by the seed.
        float locomotion = -Math.Clamp(motion.GaitTwistDegrees, 0f, 30f) *
                           twoHandedScale * gait * MathF.Sin(state.TravelPhase * Tau);
        float idle = clip.Gait == "idle"
            ? Math.Clamp(motion.IdleTwistDegrees, 0f, 10f) * (1f - gait) *
              MathF.Sin((state.Clock / 3.7f + state.Seed) * Tau)
            : 0f;
        return locomotion + idle;
    }

    /// <summary>
    /// Gives a 0–1 envelope over the swing. Windup reaches full share at 40% progress, chamber
    /// eases down to SwingHitShare, and strike climbs back to 1 over its first 30% then fades to 0.
    /// For example, strike progress .65 gives 1 - Smooth(.5) = .5. Any other stage gives 0.
    /// </summary>
    public static float SwingShare(SwingSample sample, BodyMotionProfile motion)
    {
        float progress = float.IsFinite(sample.Progress)
            ? Math.Clamp(sample.Progress, 0f, 1f) : 0f;
        float brace = Math.Clamp(motion.SwingHitShare, 0f, 1f);
        return sample.Stage switch
        {
            SwingStage.Windup => Smooth(Math.Min(1f, progress * 2.5f)),
            SwingStage.Chamber => float.Lerp(1f, brace, progress * progress),
            SwingStage.Strike => progress < .3f
                ? float.Lerp(brace, 1f, Smooth(progress / .3f))
                : 1f - Smooth((progress - .3f) / .7f),
            _ => 0f
        };
    }

    /// <summary>
    /// Lean is scaled by reach and combines a steady part with a bob at twice the travel frequency;
    /// idle look-around only runs when no swing is active.
    /// </summary>
    public static (float forward, float yawDegrees) Head(
        in CharacterPresentationState state,
        BodyMotionProfile motion,
        ClipChoice clip,
        SwingSample? swing,
        float reach)
    {
        if (!motion.Enabled) return (0f, 0f);
        float gait = motion.Gait(state.Speed);
        float lean = (Math.Clamp(motion.Lean, 0f, .2f) * gait +
                      .012f * gait * MathF.Cos(state.TravelPhase * 2f * Tau)) * reach;
        float lookAround = swing is null && clip.Gait == "idle"
            ? Math.Clamp(motion.IdleLookDegrees, 0f, 20f) * (1f - gait) *
              MathF.Sin((state.Clock / 5.3f + state.Seed * 1.7f) * Tau)
            : 0f;
        float cap = Math.Clamp(motion.HeadLeadDegrees, 0f, 30f);
        // The head leads into turns against the sign of TurnRate at .04 degrees per unit, capped
        // by HeadLeadDegrees.
        float follow = Math.Clamp(-state.TurnRate * .04f, -cap, cap);
        return (lean, lookAround + follow);
    }

    public static RigPoseFrame Turn(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        float degrees)
    {
        if (!float.IsFinite(degrees) || MathF.Abs(degrees) < .001f ||
            !Applies(indices))
        {
            return frame;
        }

        var bones = frame.Bones.ToArray();
        float radians = degrees * MathF.PI / 180f;
        (float sin, float cos) = MathF.SinCos(radians);
        var spin = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radians);
        var centre = new Vector2(bones[indices["body"]].WorldX,
            bones[indices["body"]].WorldY);

        // Pre-multiplies a Z-axis spin onto the bone's orientation; moved bones also have their
        // position rotated about the body's position by the same angle.
        void write(int index, bool move)
        {
            var bone = bones[index];
            var quat = Quaternion.Normalize(
                spin * new Quaternion(bone.QuatX, bone.QuatY, bone.QuatZ, bone.QuatW));
            float x = bone.WorldX, y = bone.WorldY;
            if (move)
            {
                float dx = bone.WorldX - centre.X, dy = bone.WorldY - centre.Y;
                x = centre.X + dx * cos - dy * sin;
                y = centre.Y + dx * sin + dy * cos;
            }
            bones[index] = bone with
            {
                WorldX = x,
                WorldY = y,
                QuatX = quat.X,
                QuatY = quat.Y,
                QuatZ = quat.Z,
                QuatW = quat.W
            };
        }

        write(indices["body"], false);
        foreach (var name in Carried)
            if (indices.TryGetValue(name, out int index)) write(index, true);
        // BodyTwistDegrees accumulates, so applying Turn twice adds both angles.
        return frame with { Bones = bones, BodyTwistDegrees = frame.BodyTwistDegrees + degrees };
    }

    public static RigPoseFrame MoveHead(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        float forward,
        float yawDegrees)
    {
        if (!indices.TryGetValue("head", out int index) ||
            !float.IsFinite(forward) || !float.IsFinite(yawDegrees) ||
            (MathF.Abs(forward) < 1e-5f && MathF.Abs(yawDegrees) < .001f))
        {
            return frame;
        }

        var bones = frame.Bones.ToArray();
        var bone = bones[index];
        var quat = Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawDegrees * MathF.PI / 180f) *
            new Quaternion(bone.QuatX, bone.QuatY, bone.QuatZ, bone.QuatW));
        // The head shifts along world X, not along its own facing.
        bones[index] = bone with
        {
            WorldX = bone.WorldX + forward,
            QuatX = quat.X,
            QuatY = quat.Y,
            QuatZ = quat.Z,
            QuatW = quat.W
        };
        return frame with { Bones = bones };
    }

    /// <summary>
    /// The first call, or any non-finite state, snaps straight to the target with zero velocity;
    /// after that the spring integrates toward it.
    /// </summary>
    public static float Step(
        ref BodyTwistState twist,
        float targetDegrees,
        float deltaSeconds,
        BodyMotionProfile motion)
    {
        if (!float.IsFinite(targetDegrees)) targetDegrees = 0f;
        if (!twist.Seen || !float.IsFinite(twist.Degrees) ||
            !float.IsFinite(twist.Velocity))
        {
            twist = new BodyTwistState { Degrees = targetDegrees, Seen = true };
            return targetDegrees;
        }
        // Delta is clamped to 0–0.25 s and integrated in semi-implicit Euler substeps of at most
        // 1/240 s. A zero delta runs one step of length 0 and leaves the state unchanged.
        float elapsed = float.IsFinite(deltaSeconds)
            ? Math.Clamp(deltaSeconds, 0f, .25f) : 0f;
        float spring = Math.Clamp(motion.TwistSpring, 5f, 80f);
        float damping = Math.Clamp(motion.TwistDamping, .2f, 1.5f);
        int steps = Math.Max(1, (int)MathF.Ceiling(elapsed / (1f / 240f)));
        float h = elapsed / steps;
        for (int i = 0; i < steps; i++)
        {
            // Stiffness is spring² and the damping term is 2·damping·spring, so a damping of 1 is
            // critical.
            float acceleration = spring * spring * (targetDegrees - twist.Degrees) -
                                 2f * damping * spring * twist.Velocity;
            twist.Velocity += acceleration * h;
            twist.Degrees += twist.Velocity * h;
        }
        // For example, SwingTwistDegrees 20 bounds the twist to ±(27 + 5) = ±32.
        float wake = Math.Clamp(motion.SwingTwistDegrees, 0f, 45f) * 1.35f + 5f;
        twist.Degrees = Math.Clamp(twist.Degrees, -wake, wake);
        return twist.Degrees;
    }

    /// <summary>
    /// Returns the right arm length as the sum of the shoulder, arm, frontarm and hand segments, or
    /// 0 if any of those bones is absent.
    /// </summary>
    public static float Reach(RigPoseFrame frame, IReadOnlyDictionary<string, int> indices)
    {
        if (!indices.ContainsKey("r_shoulder") || !indices.ContainsKey("r_arm") ||
            !indices.ContainsKey("r_frontarm") || !indices.ContainsKey("r_hand")) return 0f;
        return Vector2.Distance(At(frame, indices, "r_shoulder"), At(frame, indices, "r_arm")) +
               Vector2.Distance(At(frame, indices, "r_arm"), At(frame, indices, "r_frontarm")) +
               Vector2.Distance(At(frame, indices, "r_frontarm"), At(frame, indices, "r_hand"));
    }

    /// <summary>
    /// Extracts the Z rotation of the quaternion with the standard Euler formula, in degrees
    /// between -180 and 180.
    /// </summary>
    public static float YawDegrees(RigPoseBone bone) => MathF.Atan2(
        2f * (bone.QuatW * bone.QuatZ + bone.QuatX * bone.QuatY),
        1f - 2f * (bone.QuatY * bone.QuatY + bone.QuatZ * bone.QuatZ)) * 180f / MathF.PI;

    private static Vector2 At(
        RigPoseFrame frame,
        IReadOnlyDictionary<string, int> indices,
        string name)
    {
        var bone = frame.Bones[indices[name]];
        return new Vector2(bone.WorldX, bone.WorldY);
    }

    /// <summary>
    /// Smoothstep: clamps to 0–1, then returns 3a² − 2a³.
    /// </summary>
    private static float Smooth(float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return amount * amount * (3f - 2f * amount);
    }
}
