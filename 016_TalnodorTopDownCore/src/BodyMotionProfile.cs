/*
 * Holds tuning values for body motion, a per-character presentation state advanced once per frame,
 * and a two-link arm solver. CharacterPresentationState.Step takes a CharacterPresentationProfile,
 * whose Motion member supplies stride length when enabled. From it, Step updates quiet time, a
 * relaxed blend, smoothed speed, travel phase and clock. ArmGeometry.OpenArm places elbow, wrist
 * and knuckle between a shoulder and a palm target, clamping reach to the allowed elbow bend.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

/// <summary>Tunable timing for an articulated humanoid body.</summary>
public sealed record BodyMotionProfile
{
    public bool Enabled { get; init; } = true;
    public float RunSpeed { get; init; } = 6f;
    public float GaitCurve { get; init; } = .6f;
    public float GaitTwistDegrees { get; init; } = 13f;
    public float TwoHandedTwistScale { get; init; } = .7f;
    public float GaitPump { get; init; } = .145f;
    public float RunCarryReach { get; init; } = .07f;
    public float StrideMetres { get; init; } = 1.8f;
    public float StrideGrowth { get; init; } = .45f;
    public float StrideFromSpeed { get; init; } = 2f;
    public float Lean { get; init; } = .07f;
    public float Bob { get; init; } = .03f;
    public float BreathGain { get; init; } = 4.8f;
    public float IdleTwistDegrees { get; init; } = 2.5f;
    public float IdleLookDegrees { get; init; } = 5f;
    public float SwingTwistDegrees { get; init; } = 24f;
    public float SwingReachGain { get; init; } = 30f;
    public float SwingSideGain { get; init; } = 40f;
    public float SwingBodyTurnDegrees { get; init; } = 50f;
    public float SwingBladeGain { get; init; } = 22f;
    public float SwingHitShare { get; init; } = .35f;
    public float TwistSpring { get; init; } = 30f;
    public float TwistDamping { get; init; } = .55f;
    public float Lunge { get; init; } = .16f;
    public float StrikeStretch { get; init; } = .06f;
    public float HeadLeadDegrees { get; init; } = 14f;
    public float DragSeconds { get; init; } = .12f;
    public float HairDragDegrees { get; init; } = 14f;
    public float ClothDragDegrees { get; init; } = 8f;

    /// <summary>Normalises forward ground speed over the configured run speed.</summary>
    public float Gait(float speed) => !float.IsFinite(speed) || speed <= 0f || !(RunSpeed > 0f)
        ? 0f : MathF.Pow(Math.Clamp(speed / RunSpeed, 0f, 1f), Math.Clamp(GaitCurve, .2f, 2f));

    /// <summary>
    /// Base stride grows linearly with speed above StrideFromSpeed and never drops below 0.5; a
    /// non-finite speed counts as zero. With defaults, speed 6 gives 1.8 + 0.45 × 4 = 3.6 and speed
    /// 1 gives 1.8.
    /// </summary>
    public float Stride(float speed)
    {
        float finiteSpeed = float.IsFinite(speed) ? speed : 0f;
        return Math.Max(.5f, StrideMetres + Math.Max(0f, StrideGrowth) *
            Math.Max(0f, finiteSpeed - StrideFromSpeed));
    }
}

/// <summary>Quiet time and travel phase shared by presentation readers.</summary>
public struct CharacterPresentationState
{
    public float QuietSeconds;
    public float Relaxed;
    public float TravelPhase;
    public float Speed;
    public float Clock;
    public float Seed;
    public float TurnRate;

    public void Step(float deltaSeconds, float speed, bool committed, CharacterPresentationProfile profile)
    {
        // Clamping dt to 0.25 keeps a long frame hitch from jumping phase or blends, and a
        // non-finite dt freezes the step.
        float dt = float.IsFinite(deltaSeconds) ? Math.Clamp(deltaSeconds, 0f, .25f) : 0f;
        speed = float.IsFinite(speed) ? Math.Max(0f, speed) : 0f;
        // A committed action drops the relaxed blend to zero at once instead of ramping it down.
        if (committed) { QuietSeconds = 0f; Relaxed = 0f; }
        else
        {
            QuietSeconds += dt;
            float target = QuietSeconds >= profile.RelaxAfterSeconds ? 1 : 0;
            // Relaxed moves toward its target by at most dt / CarryBlendSeconds per step, so a
            // full swing takes CarryBlendSeconds; with 0.5 s and dt 0.1 it moves 0.2 per step.
            float limit = dt / Math.Max(.001f, profile.CarryBlendSeconds);
            Relaxed += Math.Clamp(target - Relaxed, -limit, limit);
        }

        // Exponential smoothing with ArmSettleSeconds as time constant gives the same result
        // regardless of frame rate.
        Speed += (speed - Speed) *
            (1f - MathF.Exp(-dt / Math.Max(.001f, profile.ArmSettleSeconds)));
        float stride = profile.Motion.Enabled ? profile.Motion.Stride(speed) : 1.8f;
        // Phase advances by strides covered and wraps into [0, 1), using the raw speed rather than
        // the smoothed one; speed 6 over stride 3.6 with dt 0.1 adds about 0.167.
        TravelPhase = (TravelPhase + speed * dt / stride) % 1f;
        Clock += dt;
    }
}

/// <summary>Palm-anchored two-link arm limited to a plausible articulated range.</summary>
public static class ArmGeometry
{
    public static (Vector2 Elbow, Vector2 Wrist, Vector2 Knuckle) OpenArm(
        Vector2 shoulder, Vector2 palm, float upper, float forearm, float hand, int side,
        JointLimits? limits = null)
    {
        if (!float.IsFinite(upper) || !float.IsFinite(forearm) || !float.IsFinite(hand) ||
            upper <= 0f || forearm <= 0f || hand < 0f)
            throw new ArgumentOutOfRangeException(nameof(upper),
                "Arm links must be finite and positive; the palm may have zero length.");
        // Without limits the elbow bends between 8 and 165 degrees.
        limits ??= new(8f, 165f);

        float lower = forearm + hand;
        // Law of cosines, where bend is the deviation from a straight arm: bend 0 gives upper +
        // lower, and larger bends shorten the reach.
        float Reach(float bend) => MathF.Sqrt(upper * upper + lower * lower +
            2f * upper * lower * MathF.Cos(bend));
        Vector2 requested = palm - shoulder;
        float minBend = Math.Clamp(limits.MinimumElbowBendDegrees, .1f, 170f) * MathF.PI / 180f;
        // The maximum is clamped to at least the minimum so the bend range cannot invert.
        float maxBend = Math.Clamp(limits.MaximumElbowBendDegrees,
            minBend * 180f / MathF.PI, 179f) * MathF.PI / 180f;
        // Targets beyond reach are pulled in and targets too close are pushed out, so the minimum
        // bend keeps the arm from locking straight.
        float distance = Math.Clamp(requested.Length(), Reach(maxBend), Reach(minBend));
        // A palm sitting on the shoulder gives no direction, so +X is used.
        Vector2 direction = requested.LengthSquared() > 1e-8f
            ? Vector2.Normalize(requested) : Vector2.UnitX;
        // along is the elbow's projection on the shoulder–knuckle line and offset its
        // perpendicular height; side chooses which way the elbow bows.
        float along = (upper * upper + distance * distance - lower * lower) / (2f * distance);
        float offset = MathF.Sqrt(Math.Max(0f, upper * upper - along * along));
        Vector2 elbow = shoulder + direction * along +
            new Vector2(-direction.Y, direction.X) * offset * side;
        Vector2 knuckle = shoulder + direction * distance;
        // The wrist sits one hand length back from the knuckle along the forearm line, so the palm
        // extends the forearm.
        Vector2 wrist = knuckle - Vector2.Normalize(knuckle - elbow) * hand;
        return (elbow, wrist, knuckle);
    }
}
