using System;

namespace ElvoLin.Core.Motion;

/// <summary>
/// Biomechanical parameters for one gait. All phase outputs remain in [0, 1);
/// rates are cycles per second and distances are in the engine's units.
/// </summary>
public sealed class GaitControls
{
    /// <summary>Creates an independent copy so profile editors can mutate safely.</summary>
    public GaitControls Clone() => (GaitControls)MemberwiseClone();

    /// <summary>
    /// Linear interpolation between two gaits, written into <paramref name="into"/>. The blend
    /// factor is clamped to [0, 1]; a non-finite factor selects <paramref name="a"/>.
    /// </summary>
    public static void BlendInto(GaitControls a, GaitControls b, float t, GaitControls into)
    {
        // All three arguments are checked before anything is written, so a null input never leaves
        // into half-blended.
        if (a is null) throw new ArgumentNullException(nameof(a));
        if (b is null) throw new ArgumentNullException(nameof(b));
        if (into is null) throw new ArgumentNullException(nameof(into));
        // A NaN or infinite factor becomes 0, so the result equals a. A factor of 1.7 is treated
        // as 1, so the result equals b.
        float k = float.IsFinite(t) ? System.Math.Clamp(t, 0, 1) : 0;
        // into may be the same object as a or b. Each field is read and written only once, so
        // aliasing still gives the right blend per field.
        into.CadenceScale = L(a.CadenceScale, b.CadenceScale, k);
        into.CadenceResponse = L(a.CadenceResponse, b.CadenceResponse, k);
        into.MinCadence = L(a.MinCadence, b.MinCadence, k);
        into.MaxCadence = L(a.MaxCadence, b.MaxCadence, k);
        into.StrideLengthScale = L(a.StrideLengthScale, b.StrideLengthScale, k);
        into.StrideBase = L(a.StrideBase, b.StrideBase, k);
        into.StrideSpeedGain = L(a.StrideSpeedGain, b.StrideSpeedGain, k);
        into.StrideMin = L(a.StrideMin, b.StrideMin, k);
        // Paired limits are blended on their own. If one gait has Min above Max, the blend can
        // too. Run Sanitized afterwards to restore the ordering.
        into.StrideMax = L(a.StrideMax, b.StrideMax, k);
        into.StrideSmoothing = L(a.StrideSmoothing, b.StrideSmoothing, k);
        // PhaseOffset is blended linearly, not around the circle. Blending 0.9 and 0.1 at t = 0.5
        // gives 0.5, not 0.0.
        into.PhaseOffset = L(a.PhaseOffset, b.PhaseOffset, k);
        into.SupportFraction = L(a.SupportFraction, b.SupportFraction, k);
        into.PelvisVerticalAmplitude = L(a.PelvisVerticalAmplitude, b.PelvisVerticalAmplitude, k);
        into.PelvisRiseSmoothing = L(a.PelvisRiseSmoothing, b.PelvisRiseSmoothing, k);
        into.PelvisFallSmoothing = L(a.PelvisFallSmoothing, b.PelvisFallSmoothing, k);
        into.PelvisEnvelopeRise = L(a.PelvisEnvelopeRise, b.PelvisEnvelopeRise, k);
        into.PelvisMaxVerticalSpeed = L(a.PelvisMaxVerticalSpeed, b.PelvisMaxVerticalSpeed, k);
        into.PelvisMaxVerticalAcceleration = L(a.PelvisMaxVerticalAcceleration, b.PelvisMaxVerticalAcceleration, k);
        into.PelvisMaxVerticalJerk = L(a.PelvisMaxVerticalJerk, b.PelvisMaxVerticalJerk, k);
        into.PelvisLateralAmplitude = L(a.PelvisLateralAmplitude, b.PelvisLateralAmplitude, k);
        into.PelvisLateralSmoothing = L(a.PelvisLateralSmoothing, b.PelvisLateralSmoothing, k);
        into.SupportLockStrength = L(a.SupportLockStrength, b.SupportLockStrength, k);
        into.TangentialSlipTolerance = L(a.TangentialSlipTolerance, b.TangentialSlipTolerance, k);
        into.SlipSpeedScale = L(a.SlipSpeedScale, b.SlipSpeedScale, k);
        into.SlipResponse = L(a.SlipResponse, b.SlipResponse, k);
        into.SlipSettleFraction = L(a.SlipSettleFraction, b.SlipSettleFraction, k);
        into.SlipTransitionScale = L(a.SlipTransitionScale, b.SlipTransitionScale, k);
        into.SwingClearance = L(a.SwingClearance, b.SwingClearance, k);
        into.HeelStrikeAngle = L(a.HeelStrikeAngle, b.HeelStrikeAngle, k);
        into.HeelStrikeFraction = L(a.HeelStrikeFraction, b.HeelStrikeFraction, k);
        into.SoleSettleFraction = L(a.SoleSettleFraction, b.SoleSettleFraction, k);
        into.ToeReleaseAngle = L(a.ToeReleaseAngle, b.ToeReleaseAngle, k);
        into.ToeReleaseStart = L(a.ToeReleaseStart, b.ToeReleaseStart, k);
        into.ToeReleaseSpan = L(a.ToeReleaseSpan, b.ToeReleaseSpan, k);
        // Any new GaitControls property must be added here and in Sanitized, or blends and
        // sanitised copies will silently keep the old value.
        into.LandingReacquireDuration = L(a.LandingReacquireDuration, b.LandingReacquireDuration, k);
    }
    /// <summary>
    /// With t = 0.25, a = 2 and b = 6, this gives 2 + 4 * 0.25 = 3. It is exact at t = 0 and t = 1.
    /// </summary>
    private static float L(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Returns a copy with every scalar clamped to its safe range; non-finite values fall back to
    /// defaults. Input is never mutated.
    /// </summary>
    public GaitControls Sanitized()
    {
        // Clamping works on a shallow clone, so the instance being sanitised is never changed.
        GaitControls c = Clone();
        // Each call passes the value, its lower limit, its upper limit, and the value used when
        // the input is NaN or infinite. The fallback usually matches the property initialiser.
        c.CadenceScale = Clamp(c.CadenceScale, 0.05f, 8f, 1f);
        c.CadenceResponse = Clamp(c.CadenceResponse, 0.05f, 100f, 2.5f);
        c.MinCadence = Clamp(c.MinCadence, 0f, 8f, 0.22f);
        c.MaxCadence = Clamp(c.MaxCadence, 0.05f, 16f, 2.6f);
        // Max is raised to meet Min, not the other way round. Min 3 with Max 1 becomes a fixed
        // cadence of 3 cycles per second.
        if (c.MaxCadence < c.MinCadence) c.MaxCadence = c.MinCadence;
        c.StrideLengthScale = Clamp(c.StrideLengthScale, 0.05f, 8f, 1f);
        c.StrideBase = Clamp(c.StrideBase, 0f, 8f, 0.55f);
        c.StrideSpeedGain = Clamp(c.StrideSpeedGain, 0f, 8f, 0.3f);
        c.StrideMin = Clamp(c.StrideMin, 0.02f, 8f, 0.25f);
        c.StrideMax = Clamp(c.StrideMax, 0.02f, 16f, 2.4f);
        // The same ordering rule applies to stride: StrideMax is raised to StrideMin when they
        // cross.
        if (c.StrideMax < c.StrideMin) c.StrideMax = c.StrideMin;
        c.StrideSmoothing = Clamp(c.StrideSmoothing, 0f, 4f, 0.16f);
        // Phase is wrapped, not clamped. 1.25 becomes 0.25 and -0.25 becomes 0.75.
        c.PhaseOffset = Wrap01(c.PhaseOffset, 0.5f);
        // Support stays strictly between 0.05 and 0.95, so every cycle keeps some swing and some
        // stance.
        c.SupportFraction = Clamp(c.SupportFraction, 0.05f, 0.95f, 0.6f);
        c.PelvisVerticalAmplitude = Clamp(c.PelvisVerticalAmplitude, 0f, 1f, 0.42f);
        c.PelvisRiseSmoothing = Clamp(c.PelvisRiseSmoothing, 0f, 4f, 0.13f);
        c.PelvisFallSmoothing = Clamp(c.PelvisFallSmoothing, 0f, 4f, 0.03f);
        // These lower limits are above zero because the pelvis speed, acceleration and jerk
        // limits, and the envelope rise, must stay positive.
        c.PelvisEnvelopeRise = Clamp(c.PelvisEnvelopeRise, 0.001f, 8f, 0.42f);
        c.PelvisMaxVerticalSpeed = Clamp(c.PelvisMaxVerticalSpeed, 0.001f, 100f, 0.55f);
        c.PelvisMaxVerticalAcceleration = Clamp(c.PelvisMaxVerticalAcceleration, 0.01f, 2000f, 7f);
        c.PelvisMaxVerticalJerk = Clamp(c.PelvisMaxVerticalJerk, 0.1f, 100000f, 110f);
        c.PelvisLateralAmplitude = Clamp(c.PelvisLateralAmplitude, 0f, 1f, 0.006f);
        c.PelvisLateralSmoothing = Clamp(c.PelvisLateralSmoothing, 0f, 4f, 0.10f);
        c.SupportLockStrength = Clamp(c.SupportLockStrength, 0f, 1f, 0.7f);
        c.TangentialSlipTolerance = Clamp(c.TangentialSlipTolerance, 0f, 2f, 0.045f);
        c.SlipSpeedScale = Clamp(c.SlipSpeedScale, 0f, 8f, 0.35f);
        c.SlipResponse = Clamp(c.SlipResponse, 0f, 4f, 0.09f);
        c.SlipSettleFraction = Clamp(c.SlipSettleFraction, 0.01f, 1f, 0.65f);
        // The lower limit of 1 means a transition can never reduce the catch-up gain.
        c.SlipTransitionScale = Clamp(c.SlipTransitionScale, 1f, 16f, 1.8f);
        c.SwingClearance = Clamp(c.SwingClearance, 0f, 2f, 0.075f);
        c.HeelStrikeAngle = Clamp(c.HeelStrikeAngle, -1.5f, 1.5f, 0.1f);
        // Heel strike, sole settle and toe span have small positive lower limits, so none of these
        // phase windows can have zero length.
        c.HeelStrikeFraction = Clamp(c.HeelStrikeFraction, 0.001f, 1f, 0.1f);
        c.SoleSettleFraction = Clamp(c.SoleSettleFraction, 0.001f, 1f, 0.3f);
        c.ToeReleaseAngle = Clamp(c.ToeReleaseAngle, -1.5f, 1.5f, 0.12f);
        c.ToeReleaseStart = Clamp(c.ToeReleaseStart, 0f, 1f, 0.48f);
        c.ToeReleaseSpan = Clamp(c.ToeReleaseSpan, 0.001f, 1f, 0.12f);
        c.LandingReacquireDuration = Clamp(c.LandingReacquireDuration, 0f, 4f, 0.14f);
        return c;
    }
    /// <summary>
    /// Non-finite values take the fallback, not a clamp limit. For example, NaN CadenceResponse
    /// becomes 2.5 rather than 0.05.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback)
        => float.IsFinite(value) ? System.Math.Clamp(value, min, max) : fallback;

    private static float Wrap01(float value, float fallback)
    {
        if (!float.IsFinite(value)) return fallback;
        // Subtracting the floor maps negative values into [0, 1) as well. For example, -1.2
        // becomes 0.8.
        return value - MathF.Floor(value);
    }

    /// <summary>Multiplier over the current cadence. One keeps source cadence unchanged.</summary>
    public float CadenceScale { get; set; } = 1;

    /// <summary>Cadence response constant; larger values reach target cadence faster.</summary>
    public float CadenceResponse { get; set; } = 2.5f;

    /// <summary>Minimum cadence in cycles per second.</summary>
    public float MinCadence { get; set; } = 0.22f;

    /// <summary>Maximum cadence in cycles per second.</summary>
    public float MaxCadence { get; set; } = 2.6f;

    /// <summary>Multiplier on the speed-derived stride length.</summary>
    public float StrideLengthScale { get; set; } = 1;

    /// <summary>Stride length at zero root speed, in engine units.</summary>
    public float StrideBase { get; set; } = 0.55f;

    /// <summary>Additional stride length per current root speed unit.</summary>
    public float StrideSpeedGain { get; set; } = 0.3f;

    /// <summary>Lower clamp for derived stride length.</summary>
    public float StrideMin { get; set; } = 0.25f;

    /// <summary>Upper clamp for derived stride length.</summary>
    public float StrideMax { get; set; } = 2.4f;

    /// <summary>Stride-length response time constant in seconds; zero means immediate.</summary>
    public float StrideSmoothing { get; set; } = 0.16f;

    /// <summary>Phase offset between gait groups, in [0,1).</summary>
    public float PhaseOffset { get; set; } = 0.5f;

    /// <summary>Fraction of a cycle where a grounded endpoint is in support.</summary>
    public float SupportFraction { get; set; } = 0.6f;

    /// <summary>Pelvis vertical travel as a ratio of derived stride length.</summary>
    public float PelvisVerticalAmplitude { get; set; } = 0.42f;

    /// <summary>Pelvis-rise settle time in seconds.</summary>
    public float PelvisRiseSmoothing { get; set; } = 0.13f;

    /// <summary>Pelvis-fall settle time in seconds.</summary>
    public float PelvisFallSmoothing { get; set; } = 0.03f;

    /// <summary>Pelvis-amplitude fade-in rate.</summary>
    public float PelvisEnvelopeRise { get; set; } = 0.42f;

    /// <summary>Hard pelvis vertical speed limit in engine units per second.</summary>
    public float PelvisMaxVerticalSpeed { get; set; } = 0.55f;

    /// <summary>Hard pelvis vertical acceleration limit in engine units per second².</summary>
    public float PelvisMaxVerticalAcceleration { get; set; } = 7.0f;

    /// <summary>Hard pelvis vertical jerk limit in engine units per second³.</summary>
    public float PelvisMaxVerticalJerk { get; set; } = 110.0f;

    /// <summary>Pelvis side-to-side travel as a ratio of derived stride length.</summary>
    public float PelvisLateralAmplitude { get; set; } = 0.006f;

    /// <summary>Pelvis lateral settle time constant in seconds.</summary>
    public float PelvisLateralSmoothing { get; set; } = 0.10f;

    /// <summary>How strongly grounded endpoints are locked in place, in [0,1].</summary>
    public float SupportLockStrength { get; set; } = 0.7f;

    /// <summary>Tangential endpoint distance allowed while grounded.</summary>
    public float TangentialSlipTolerance { get; set; } = 0.045f;

    /// <summary>Additional support slip tolerance per engine unit of root speed.</summary>
    public float SlipSpeedScale { get; set; } = 0.35f;

    /// <summary>Elastic endpoint settle time in seconds.</summary>
    public float SlipResponse { get; set; } = 0.09f;

    /// <summary>Catch-up progress fraction reserved by each support cycle.</summary>
    public float SlipSettleFraction { get; set; } = 0.65f;

    /// <summary>Catch-up gain multiplier during a planted foot's directional transition.</summary>
    public float SlipTransitionScale { get; set; } = 1.8f;

    /// <summary>Maximum root-relative foot ground clearance during swing.</summary>
    public float SwingClearance { get; set; } = 0.075f;

    /// <summary>Ankle pitch during heel strike, in radians.</summary>
    public float HeelStrikeAngle { get; set; } = 0.1f;

    /// <summary>Cycle fraction spent in heel strike.</summary>
    public float HeelStrikeFraction { get; set; } = 0.1f;

    /// <summary>Cycle fraction spent settling heel to flat.</summary>
    public float SoleSettleFraction { get; set; } = 0.3f;

    /// <summary>Ankle pitch during toe release, in radians.</summary>
    public float ToeReleaseAngle { get; set; } = 0.12f;

    /// <summary>Cycle phase where the flat-to-toe transition starts.</summary>
    public float ToeReleaseStart { get; set; } = 0.48f;

    /// <summary>Cycle fraction spent transitioning flat to toe.</summary>
    public float ToeReleaseSpan { get; set; } = 0.12f;

    /// <summary>Seconds off contact after which a foot re-acquires its rest pose. Zero disables.</summary>
    public float LandingReacquireDuration { get; set; } = 0.14f;
}
