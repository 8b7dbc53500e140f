namespace ElvoLin.Core.Motion;

/// <summary>
/// One frame of gait: the wrapped phase and the cadence/stride state it is running at. This is
/// the gameplay half of the controller's contract — everything the pose is driven by and the plot
/// previews.
/// </summary>
public readonly struct GaitSample
{
    /// <summary>
    /// Stores values as given; the solver supplies phase already wrapped into [0, 1).
    /// </summary>
    public GaitSample(float phase, float cadence, float strideLength, float normalizedSpeed, bool moving)
    {
        Phase = phase;
        Cadence = cadence;
        StrideLength = strideLength;
        NormalizedSpeed = normalizedSpeed;
        Moving = moving;
    }

    /// <summary>The gait phase in <c>[0, 1)</c>, wrapped at every cycle boundary.</summary>
    public float Phase { get; }

    /// <summary>Cycles per second — the gait's <c>fraction</c> variable. 0 while stopped.</summary>
    public float Cadence { get; }

    /// <summary>The smoothed horizontal stride length in world units.</summary>
    public float StrideLength { get; }

    /// <summary>Speed divided by the resolved world reach — the gait's <c>power</c> variable.</summary>
    public float NormalizedSpeed { get; }

    /// <summary>Whether the movement gate has accepted this frame's motion as ARMED.</summary>
    public bool Moving { get; }

    /// <summary>The stride period in seconds (the gait is periodic over it); infinity at cadence 0.</summary>
    public float Period => Cadence > 1e-5f ? 1f / Cadence : float.PositiveInfinity;
}

/// <summary>
/// Speed to cadence: the motion half's phase clock, in float32 math.
///
/// Owns everything that changes across frames: the wrapped <c>phase</c> and the smoothed
/// <c>cadence</c>/<c>stride</c>. The caller supplies only the pure inputs — elapsed seconds,
/// speed in world units per second, the resolved authored reach (<c>worldReach</c>) and the
/// gait controls — so it has no engine dependency. Callers pre-run the airborne transitions
/// (<c>wasGrounded</c> → <c>ResetPhase</c>).
/// </summary>
public sealed class GaitCadenceSolver
{
    private float _phase;
    private float _cadence;
    private float _stride;
    /// <summary>
    /// False until the first valid Advance after construction or a reset, so that frame takes the
    /// target stride without smoothing.
    /// </summary>
    private bool _seeded;

    /// <summary>The current gait phase in <c>[0, 1)</c>.</summary>
    public float Phase => _phase;

    /// <summary>The last published cadence in hertz.</summary>
    public float Cadence => _cadence;

    /// <summary>The last published smoothed stride length in world units.</summary>
    public float StrideLength => _stride;

    /// <summary>
    /// Clears the state accumulated while armed (cadence, stride) — the caller's
    /// set-not-ready transition. The next stride seeds from scratch. Phase is deliberately
    /// NOT reset.
    /// </summary>
    public void Reset()
    {
        _cadence = 0f;
        _stride = 0f;
        _seeded = false;
    }

    /// <summary>
    /// The airborne → ground transition: zero phase as well as the accumulated state, so
    /// touchdown enters the stance gait from its start rather than from wherever the phase
    /// froze mid-air.
    /// </summary>
    public void ResetPhase()
    {
        Reset();
        _phase = 0f;
    }

    /// <summary>
    /// Seeds the gait phase from an authored clip sample. A non-finite value is ignored,
    /// leaving the free-running phase in effect.
    /// </summary>
    public void SeedPhase(float phase)
    {
        // Wraps into [0, 1): 2.25 gives 0.25 and -0.25 gives 0.75.
        if (!float.IsFinite(phase)) return;
        _phase = phase - MathF.Floor(phase);
    }

    /// <summary>
    /// Advances the gait one frame. <paramref name="dt"/>, <paramref name="speed"/> and
    /// <paramref name="worldReach"/> are assumed valid (the caller enforces
    /// <c>dt &gt; 0</c>); <paramref name="controls"/> must satisfy its own invariants.
    /// Order: stride target → stride response → derived cadence → movement gate → clamp →
    /// response limiter → advance + wrap.
    /// </summary>
    public GaitSample Advance(float dt, float speed, float worldReach, GaitControls controls)
    {
        if (controls is null) throw new ArgumentNullException(nameof(controls));

        // Returns state unchanged, reporting normalized speed 0 and not moving, without advancing
        // smoothing or phase.
        if (!float.IsFinite(dt) || dt <= 0f)
        {
            // Contract requires dt > 0; hold the gait so a bad host dt cannot spin it out.
            return Current(controls, 0f, false);
        }

        if (!float.IsFinite(speed) || speed < 0f) speed = 0f;
        // An unusable reach falls back to 1, so speed is then treated as already normalized.
        if (!float.IsFinite(worldReach) || worldReach <= 0.0001f) worldReach = 1f;

        float normalizedSpeed = speed / worldReach;

        // Reach-relative stride targeting, smoothed by strideSmoothing.
        float targetStride = System.Math.Clamp(
            controls.StrideLengthScale * (controls.StrideBase + controls.StrideSpeedGain * normalizedSpeed),
            controls.StrideMin,
            controls.StrideMax) * worldReach;

        if (!_seeded)
        {
            _stride = targetStride;   // first stride lands immediately
            _seeded = true;
        }
        else
        {
            // Moves the stride a fraction of the remaining gap each frame; the fraction depends on
            // dt, so the smoothing behaves the same at any frame rate.
            _stride += (targetStride - _stride) * Alpha(dt, controls.StrideSmoothing);
        }

        // Stride-relative cadence from the smoothed stride. Speed is already world-units
        // per second and strideLength is horizontal world units.
        const float strideEpsilon = 0.0001f; // div-by-zero guard: not a physics tolerance
        // One cycle covers two strides; speed 4 with stride 2 and scale 1 gives 4 / 4 = 1 Hz.
        float cadence = controls.CadenceScale * speed
            / System.MathF.Max(2f * _stride, strideEpsilon);

        // Engage when normalized movement crosses a small fraction of reach.
        const float engageFraction = 0.02f;
        bool moving = normalizedSpeed > engageFraction;
        if (moving)
        {
            // The minimum cadence applies only while moving, so slow walking never drops below
            // MinCadence; stopping targets zero exactly.
            cadence = System.MathF.Max(cadence, controls.MinCadence);
        }
        else
        {
            cadence = 0f;
        }

        // The upper bound is applied after the MinCadence floor, so MaxCadence wins if the two
        // conflict.
        cadence = System.Math.Clamp(cadence, 0f, controls.MaxCadence);

        // Response limiter: how fast cadence can change, independent of the displayed stride.
        float maxStep = System.MathF.Max(controls.CadenceResponse, 0f) * dt;
        // The step is limited to CadenceResponse times dt per frame, and a negative response
        // counts as 0, which freezes cadence.
        _cadence += System.Math.Clamp(cadence - _cadence, -maxStep, maxStep);
        if (_cadence < 0f)
        {
            _cadence = 0f; // cadence is non-negative
        }

        // Advance the gait phase. At cadence 0 it holds.
        _phase += _cadence * dt;
        // Wraps without modulo sign issues; a frame crossing 1.0 continues from the remainder
        // rather than restarting at 0.
        _phase -= System.MathF.Floor(_phase);

        // Non-finite guard: a hostile dt/speed cannot poison the phase integrator.
        if (!float.IsFinite(_phase)) _phase = 0f;

        return Current(controls, normalizedSpeed, moving);
    }

    private GaitSample Current(GaitControls controls, float normalizedSpeed, bool moving)
    {
        return new GaitSample(_phase, _cadence, _stride, normalizedSpeed, moving);
    }

    // Exponential-smoothing coefficient: tau = 0 snaps to the target, tau > 0 decays toward it
    // with that time constant. Authored smoothing stays read-only; only the solver's internal
    // state advances.
    private static float Alpha(float dt, float tau)
    {
        const float smoothingSnapEpsilon = 1e-5f;
        // With dt equal to tau, alpha is about 0.63; as dt grows, alpha approaches 1 but never
        // overshoots.
        return tau <= smoothingSnapEpsilon ? 1f : 1f - MathF.Exp(-dt / tau);
    }
}
