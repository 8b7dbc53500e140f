/*
 * Wraps the two-bone solver with per-chain history, so the solved target and bend direction change
 * smoothly from frame to frame. Solve validates its inputs, moves the stored target toward the
 * requested one at an exponential rate capped by a maximum speed, and blends the pole with the
 * previous bend in the plane perpendicular to the root-to-target axis. It then calls
 * TwoBoneIk.SolveWithDiagnostics. The caller's state is written only when that solve is accepted,
 * so a rejected frame leaves the previous history in place for the next call.
 */
using System;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.IK;
public sealed record TemporalIkResult(
    IkSolveDiagnostics Solve,
    float RequestedResidual,
    Vec3 SolveTarget,
    bool HistoryUsed,
    bool PoleHistoryUsed)
{
    public bool RequestedReachable { get; init; }
    /// <summary>
    /// This stays NaN on the invalid-input path, because that path uses the primary constructor and
    /// never sets it.
    /// </summary>
    public float RequestedDistance { get; init; } = float.NaN;
}
public static class TemporalTwoBoneIk
{
    public static TemporalIkResult Solve(
        Vec3 root,
        Vec3 requestedTarget,
        float upperLength,
        float lowerLength,
        Vec3 pole,
        float deltaSeconds,
        TemporalIkState state,
        out Vec3 pivot,
        out Vec3 tip,
        TemporalIkOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new TemporalIkOptions();
        // deltaSeconds must lie in [0, 0.5], both lengths must exceed 0.0001, the option times and
        // tolerances must be finite and non-negative, and MaxTargetSpeed must be positive. On
        // failure pivot and tip collapse to root and the state is left untouched.
        if (!Finite(root) || !Finite(requestedTarget) || !Finite(pole) ||
            !float.IsFinite(deltaSeconds) || deltaSeconds < 0f || deltaSeconds > .5f ||
            !float.IsFinite(upperLength) || !float.IsFinite(lowerLength) || upperLength <= .0001f || lowerLength <= .0001f ||
            !Valid(options.TargetResponseSeconds) || !Valid(options.PoleResponseSeconds) ||
            !Valid(options.ReachInset) || !Valid(options.Tolerance) || !float.IsFinite(options.MaxTargetSpeed) || options.MaxTargetSpeed <= 0f)
        {
            pivot = root; tip = root;
            return new TemporalIkResult(new IkSolveDiagnostics { Fallback = "invalid_input" }, float.NaN, root, false, false);
        }
        bool historyUsed = state.Initialized;
        Vec3 targetForSolve = requestedTarget;
        if (historyUsed)
        {
            // Example: with dt 1/60 and a response of 0.1 s, the factor is 1 - e^-0.1667 ≈ 0.154,
            // so the target covers about 15% of the gap. A speed of 10 then caps that step at
            // 10/60 ≈ 0.167.
            Vec3 velocity = (requestedTarget - state.Target) * Response(deltaSeconds, options.TargetResponseSeconds);
            float maxDistance = options.MaxTargetSpeed * deltaSeconds;
            if (velocity.Length() > maxDistance) velocity = velocity.Normalized() * maxDistance;
            targetForSolve = state.Target + velocity;
        }
        Vec3 axis = (targetForSolve - root).Normalized();
        // If normalization does not yield a unit axis (for example, when the target sits on the
        // root), UnitZ is used instead.
        if (axis.LengthSquared() < .5f) axis = Vec3.UnitZ;
        Vec3 preferred = Project(pole, axis);
        // A pole almost parallel to the axis, with perpendicular energy under a millionth of its
        // own squared length, counts as no preference.
        if (preferred.LengthSquared() <= MathF.Max(1e-12f, pole.LengthSquared() * 1e-6f)) preferred = Vec3.Zero;
        Vec3 previousBend = historyUsed ? Project(state.Bend, axis) : Vec3.Zero;
        bool poleHistoryUsed = previousBend.LengthSquared() > 1e-8f;
        if (poleHistoryUsed)
        {
            previousBend = previousBend.Normalized();
            if (preferred.LengthSquared() < 1e-8f) preferred = previousBend;
            else
            {
                preferred = preferred.Normalized();
                // The pole is flipped into the previous bend's hemisphere so the lerp never passes
                // near zero and swings the pivot across the axis.
                if (Vec3.Dot(preferred, previousBend) < 0f) preferred = -preferred;
                preferred = Vec3.Lerp(previousBend, preferred, Response(deltaSeconds, options.PoleResponseSeconds));
            }
        }
        if (preferred.LengthSquared() < 1e-8f)
            preferred = Project(MathF.Abs(axis.Y) < .8f ? Vec3.UnitY : Vec3.UnitX, axis);
        preferred = preferred.Normalized();
        var diagnostics = TwoBoneIk.SolveWithDiagnostics(
            root, targetForSolve, upperLength, lowerLength,
            preferred, out pivot, out tip, options.ReachInset, options.Tolerance);
        if (diagnostics.Accepted)
        {
            state.Initialized = true;
            state.Target = targetForSolve;
            state.Bend = preferred;
        }
        // The residual and reachability use the raw request, not the smoothed target, so they
        // include smoothing lag, and reach is tested without the solver's inset.
        float requestedDistance = (requestedTarget - root).Length();
        return new TemporalIkResult(
            diagnostics,
            (tip - requestedTarget).Length(),
            targetForSolve,
            historyUsed,
            poleHistoryUsed)
        { RequestedDistance = requestedDistance,
          RequestedReachable = float.IsFinite(requestedDistance) &&
              requestedDistance >= MathF.Abs(upperLength - lowerLength) &&
              requestedDistance <= upperLength + lowerLength };
    }
    private static Vec3 Project(Vec3 value, Vec3 axis) => value - axis * Vec3.Dot(value, axis);
    private static float Response(float dt, float seconds)
    {
        if (seconds <= 0f) return 1f;
        // A zero response time snaps the target (factor 1). Larger times give a
        // frame-rate-independent exponential approach.
        return 1f - MathF.Exp(-dt / seconds);
    }
    private static bool Valid(float value) => float.IsFinite(value) && value >= 0f;
    private static bool Finite(Vec3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
