/*
 * Turns a facing angle in degrees toward targets at bounded rates, with all state kept in a
 * caller-owned FacingState passed by ref. Step turns faster the larger the remaining angle.
 * StepSwing turns at a fixed high rate and starts a settle window, during which StepSettled uses a
 * slower fixed rate before falling back to Step. StepMovement derives the target from velocity
 * with start/stop hysteresis and holds the last facing when stopped, and StepAction snaps on
 * committed strikes. Results lie in (-180, 180].
 */
namespace Talnodor.TopDown.Core;

/// <summary>Mutable facing memory owned by one actor view; exact turns share the pure delta.</summary>
public struct FacingState
{
    /// <summary>
    /// False until the first finite target, which is then taken without turning.
    /// </summary>
    public bool HasValue;
    /// <summary>
    /// Previous IsMoving result, fed back so the hysteresis applies.
    /// </summary>
    public bool Moving;
    public float Degrees;
    /// <summary>
    /// Remaining settle time, set by StepSwing and counted down by StepSettled.
    /// </summary>
    public float SettleSeconds;
}

/// <summary>Pure, deterministic, plaform-neutral two-state locomotion and action facing.</summary>
public static class FacingSmoother
{
    public const float TurnRateDegreesPerSecond = 2500f;
    public const float StartSpeedMetresPerSecond = .6f;
    /// <summary>
    /// Lower than the start speed, so speeds from 0.25 to under 0.6 keep whichever state was
    /// already in effect.
    /// </summary>
    public const float StopSpeedMetresPerSecond = .25f;
    public const float SwingTurnRateDegreesPerSecond = 2700f;
    public const float SettleSeconds = .25f;
    public const float SettleTurnRateDegreesPerSecond = 540f;

    /// <summary>Action facing snaps when commanded, otherwise shares locomotion smoothing.</summary>
    public static float StepAction(
        ref FacingState state,
        float target,
        float deltaSeconds,
        bool committedStrike)
    {
        if (committedStrike && float.IsFinite(target))
        {
            state.Degrees = Wrap(target);
            state.HasValue = true;
            return state.Degrees;
        }
        return Step(ref state, target, deltaSeconds);
    }

    /// <summary>Turns with the same rate curve used by detached body representations.</summary>
    public static float Step(
        ref FacingState state,
        float targetDegrees,
        float deltaSeconds)
    {
        if (!float.IsFinite(targetDegrees)) return state.Degrees;
        if (!state.HasValue)
        {
            state.Degrees = Wrap(targetDegrees);
            state.HasValue = true;
            return state.Degrees;
        }

        var difference = DeltaDegrees(state.Degrees, targetDegrees);
        var absolute = MathF.Abs(difference);
        // A 90° gap gives about 0.55, so roughly 1390°/s or 23° per 1/60 s step. Small gaps turn
        // at the 0.1 floor, which is 250°/s.
        var proportion = Math.Clamp(MathF.Pow(absolute / 180f, .85f), .1f, 2f);
        var maximum = TurnRateDegreesPerSecond * proportion *
            MathF.Max(0f, float.IsFinite(deltaSeconds) ? deltaSeconds : 0f);
        // Lands exactly on the target when it is within this step's limit, so the angle never
        // overshoots.
        state.Degrees = absolute <= maximum ? Wrap(targetDegrees) :
            Wrap(state.Degrees + MathF.Sign(difference) * maximum);
        return state.Degrees;
    }

    /// <summary>Motion uses truthful apparent root speed and deterministic start/stop hysteresis.</summary>
    public static bool IsMoving(float speedMetresPerSecond, bool wasMoving) =>
        float.IsFinite(speedMetresPerSecond) && speedMetresPerSecond >=
            (wasMoving ? StopSpeedMetresPerSecond : StartSpeedMetresPerSecond);

    /// <summary>High-rate sustained velocity folds during melee without settling or snapping.</summary>
    public static float StepSwing(ref FacingState state, float committedDegrees, float deltaSeconds)
    {
        state.SettleSeconds = SettleSeconds;
        if (!float.IsFinite(committedDegrees)) return state.Degrees;
        // With no facing yet, defers to Step, which snaps to the target.
        if (!state.HasValue) return Step(ref state, committedDegrees, deltaSeconds);
        var seconds = MathF.Max(0f, float.IsFinite(deltaSeconds) ? deltaSeconds : 0f);
        var delta = DeltaDegrees(state.Degrees, committedDegrees);
        var maximum = SwingTurnRateDegreesPerSecond * seconds;
        state.Degrees = MathF.Abs(delta) <= maximum
            ? Wrap(committedDegrees)
            : Wrap(state.Degrees + MathF.Sign(delta) * maximum);
        return state.Degrees;
    }

    /// <summary>Settles to a steady target; truthful stop keeps the last direction.</summary>
    public static float StepSettled(ref FacingState state, float targetDegrees, float deltaSeconds)
    {
        var seconds = MathF.Max(0f, float.IsFinite(deltaSeconds) ? deltaSeconds : 0f);
        // Read before the countdown, so the step that ends the window still uses the settle rate.
        var wasSettling = state.SettleSeconds > 0f;
        state.SettleSeconds = MathF.Max(0f, state.SettleSeconds - seconds);
        // Outside the window Step takes over, and a NaN target makes Step return the current
        // facing unchanged.
        if (!wasSettling || !state.HasValue || !float.IsFinite(targetDegrees))
            return Step(ref state, targetDegrees, deltaSeconds);

        var delta = DeltaDegrees(state.Degrees, targetDegrees);
        var maximum = SettleTurnRateDegreesPerSecond * seconds;
        state.Degrees = MathF.Abs(delta) <= maximum
            ? Wrap(targetDegrees)
            : Wrap(state.Degrees + MathF.Sign(delta) * maximum);
        return state.Degrees;
    }

    /// <summary>Consumes committed velocity and applies the adapter-owned settling fold policy.</summary>
    public static float StepMovement(
        ref FacingState state,
        float velocityX,
        float velocityZ,
        float deltaSeconds)
    {
        var speed = MathF.Sqrt(velocityX * velocityX + velocityZ * velocityZ);
        state.Moving = IsMoving(speed, state.Moving);
        // Not moving gives NaN, which keeps the last facing, except that with no facing yet any
        // non-zero speed sets the first direction, Atan2(Z, X) in degrees.
        var target = state.Moving || !state.HasValue && speed > 0
            ? MathF.Atan2(velocityZ, velocityX) * 180f / MathF.PI : float.NaN;
        return StepSettled(ref state, target, deltaSeconds);
    }

    public static float DeltaDegrees(float from, float to) => Wrap(to - from);

    public static float Wrap(float degrees)
    {
        // C# % keeps the dividend's sign, so both adjustments are needed: 370 gives 10, -190 gives
        // 170, and -180 becomes 180.
        var wrapped = degrees % 360f;
        if (wrapped > 180f) wrapped -= 360f;
        else if (wrapped <= -180f) wrapped += 360f;
        return wrapped;
    }
}
