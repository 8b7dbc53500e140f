namespace ElvoLin.Core.Motion;

/// <summary>
/// All independent knobs of the locomotion solver, gathered into one object
/// so that different movement types (crouch, walk, brisk walk, run, wolf,
/// spider, ...) are pure parameter packs over a single mechanism.
///
/// Every field is fixed over the timeline. Nothing on the contact path
/// analyses, pre-scans or inspects surrounding pose data: a speed change
/// takes effect at the instant it arrives, and the response to it is the
/// same EMA / per-step-clamp machinery the rest of the body uses.
/// </summary>
public sealed class GaitControls
{
    /// <summary>Global multiplier on the cycle clock (all chains together).</summary>
    public float CadenceScale { get; set; } = 1f;
    /// <summary>How fast the cadence relaxes toward its target (EMA, 1/s).</summary>
    public float CadenceResponse { get; set; } = 2.5f;
    /// <summary>Lower bound of the cadence target.</summary>
    public float MinCadence { get; set; } = 0.22f;
    /// <summary>Upper bound of the cadence target; kept >= <see cref="MinCadence"/>.</summary>
    public float MaxCadence { get; set; } = 2.6f;

    /// <summary>
    /// All properties are floats, so this shallow copy shares no state with the source.
    /// </summary>
    public GaitControls Clone() => (GaitControls)MemberwiseClone();

    /// <summary>
    /// Writes the interpolation of two profiles into preallocated controls.
    /// This is used by live blend animators: a continuous change of gait
    /// input intermixes the motion modes rather than cutting between presets.
    /// </summary>
    public static void BlendInto(GaitControls a, GaitControls b, float t, GaitControls into)
    {
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        if (into == null) throw new ArgumentNullException(nameof(into));
        // A non-finite t selects profile a outright. A t outside [0,1] stops at the nearer
        // profile, so the blend never extrapolates: t = 1.4 copies b.
        float u = float.IsFinite(t) ? System.Math.Clamp(t, 0f, 1f) : 0f;
        // into may be a or b itself. Each field reads both inputs before it is written, and no
        // field reads another, so the aliasing cannot corrupt a later line.
        into.CadenceScale = L(a.CadenceScale, b.CadenceScale, u);
        into.CadenceResponse = L(a.CadenceResponse, b.CadenceResponse, u);
        // The result is not sanitized. MinCadence <= MaxCadence (and likewise StrideMin <=
        // StrideMax) holds after blending only when it holds in both inputs.
        into.MinCadence = L(a.MinCadence, b.MinCadence, u);
        into.MaxCadence = L(a.MaxCadence, b.MaxCadence, u);
        into.StrideLengthScale = L(a.StrideLengthScale, b.StrideLengthScale, u);
        into.StrideBase = L(a.StrideBase, b.StrideBase, u);
        into.StrideSpeedGain = L(a.StrideSpeedGain, b.StrideSpeedGain, u);
        into.StrideMin = L(a.StrideMin, b.StrideMin, u);
        into.StrideMax = L(a.StrideMax, b.StrideMax, u);
        into.StrideSmoothing = L(a.StrideSmoothing, b.StrideSmoothing, u);
        // PhaseOffset is interpolated as a plain number, not around the cycle: 0.9 and 0.1 at u =
        // 0.5 give 0.5, not 0.
        into.PhaseOffset = L(a.PhaseOffset, b.PhaseOffset, u);
        into.SupportFraction = L(a.SupportFraction, b.SupportFraction, u);
        into.PelvisVerticalAmplitude = L(a.PelvisVerticalAmplitude, b.PelvisVerticalAmplitude, u);
        into.PelvisRiseSmoothing = L(a.PelvisRiseSmoothing, b.PelvisRiseSmoothing, u);
        into.PelvisFallSmoothing = L(a.PelvisFallSmoothing, b.PelvisFallSmoothing, u);
        into.PelvisEnvelopeRise = L(a.PelvisEnvelopeRise, b.PelvisEnvelopeRise, u);
        into.PelvisMaxVerticalSpeed = L(a.PelvisMaxVerticalSpeed, b.PelvisMaxVerticalSpeed, u);
        into.PelvisMaxVerticalAcceleration = L(a.PelvisMaxVerticalAcceleration, b.PelvisMaxVerticalAcceleration, u);
        into.PelvisMaxVerticalJerk = L(a.PelvisMaxVerticalJerk, b.PelvisMaxVerticalJerk, u);
        into.PelvisLateralAmplitude = L(a.PelvisLateralAmplitude, b.PelvisLateralAmplitude, u);
        into.PelvisLateralSmoothing = L(a.PelvisLateralSmoothing, b.PelvisLateralSmoothing, u);
        into.SupportLockStrength = L(a.SupportLockStrength, b.SupportLockStrength, u);
        into.TangentialSlipTolerance = L(a.TangentialSlipTolerance, b.TangentialSlipTolerance, u);
        into.SlipSpeedScale = L(a.SlipSpeedScale, b.SlipSpeedScale, u);
        into.SlipResponse = L(a.SlipResponse, b.SlipResponse, u);
        into.SlipSettleFraction = L(a.SlipSettleFraction, b.SlipSettleFraction, u);
        into.SlipTransitionScale = L(a.SlipTransitionScale, b.SlipTransitionScale, u);
        into.SwingClearance = L(a.SwingClearance, b.SwingClearance, u);
        into.HeelStrikeAngle = L(a.HeelStrikeAngle, b.HeelStrikeAngle, u);
        into.HeelStrikeFraction = L(a.HeelStrikeFraction, b.HeelStrikeFraction, u);
        into.SoleSettleFraction = L(a.SoleSettleFraction, b.SoleSettleFraction, u);
        into.ToeReleaseAngle = L(a.ToeReleaseAngle, b.ToeReleaseAngle, u);
        into.ToeReleaseStart = L(a.ToeReleaseStart, b.ToeReleaseStart, u);
        into.ToeReleaseSpan = L(a.ToeReleaseSpan, b.ToeReleaseSpan, u);
        // This list covers every property of the class. A new property must be added here too, or
        // into keeps whatever value it held before.
        into.LandingReacquireDuration = L(a.LandingReacquireDuration, b.LandingReacquireDuration, u);
    }

    /// <summary>
    /// Plain lerp with no clamp of its own; callers pass u already clamped to [0,1], so the result
    /// lies between a and b.
    /// </summary>
    private static float L(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Returns a copy where every value is finite and inside its documented
    /// range; results handed to Core, not just to UI, are made safe here.
    /// </summary>
    public GaitControls Sanitized()
    {
        // Works on a copy, so the receiver is left unchanged. Each fallback equals the property's
        // initializer, so a NaN or infinity becomes the value a fresh instance has, not the
        // preset's value.
        var c = Clone();
        c.CadenceScale = Clamp(c.CadenceScale, 0.05f, 8f, 1f);
        c.CadenceResponse = Clamp(c.CadenceResponse, 0.05f, 100f, 2.5f);
        c.MinCadence = Clamp(c.MinCadence, 0f, 8f, 0.22f);
        c.MaxCadence = Clamp(c.MaxCadence, 0.05f, 16f, 2.6f);
        // Ordering is enforced only after both bounds are clamped, because clamping each on its
        // own can invert them. Min 5, Max 3 gives Max 5; Min tops out at 8, inside Max's range of
        // 16, so the raise stays in range.
        if (c.MaxCadence < c.MinCadence) c.MaxCadence = c.MinCadence;
        c.StrideLengthScale = Clamp(c.StrideLengthScale, 0.05f, 8f, 1f);
        c.StrideBase = Clamp(c.StrideBase, 0f, 8f, 0.55f);
        c.StrideSpeedGain = Clamp(c.StrideSpeedGain, 0f, 8f, 0.3f);
        c.StrideMin = Clamp(c.StrideMin, 0.02f, 8f, 0.25f);
        c.StrideMax = Clamp(c.StrideMax, 0.02f, 16f, 2.4f);
        // Same rule for stride. StrideMin caps at 8, well inside StrideMax's limit of 16.
        if (c.StrideMax < c.StrideMin) c.StrideMax = c.StrideMin;
        c.StrideSmoothing = Clamp(c.StrideSmoothing, 0f, 4f, 0.16f);
        // Wrapped rather than clamped because the offset is a position in the cycle: 1.25 becomes
        // 0.25.
        c.PhaseOffset = Wrap01(c.PhaseOffset, 0.5f);
        // This range lies inside the open interval (0.01, 0.99) that GaitTrajectory.Sample
        // requires, so a sanitized value never makes it throw.
        c.SupportFraction = Clamp(c.SupportFraction, 0.05f, 0.95f, 0.6f);
        c.PelvisVerticalAmplitude = Clamp(c.PelvisVerticalAmplitude, 0f, 1f, 0.42f);
        c.PelvisRiseSmoothing = Clamp(c.PelvisRiseSmoothing, 0f, 4f, 0.13f);
        c.PelvisFallSmoothing = Clamp(c.PelvisFallSmoothing, 0f, 4f, 0.03f);
        c.PelvisEnvelopeRise = Clamp(c.PelvisEnvelopeRise, 0.001f, 8f, 0.42f);
        c.PelvisMaxVerticalSpeed = Clamp(c.PelvisMaxVerticalSpeed, 0.001f, 100f, 0.55f);
        c.PelvisMaxVerticalAcceleration = Clamp(c.PelvisMaxVerticalAcceleration, 0.01f, 2000f, 7f);
        c.PelvisMaxVerticalJerk = Clamp(c.PelvisMaxVerticalJerk, 0.1f, 100000f, 110f);
        c.PelvisLateralAmplitude = Clamp(c.PelvisLateralAmplitude, 0f, 1f, 0.006f);
        c.PelvisLateralSmoothing = Clamp(c.PelvisLateralSmoothing, 0f, 4f, 0.1f);
        c.SupportLockStrength = Clamp(c.SupportLockStrength, 0f, 1f, 0.7f);
        c.TangentialSlipTolerance = Clamp(c.TangentialSlipTolerance, 0f, 2f, 0.045f);
        c.SlipSpeedScale = Clamp(c.SlipSpeedScale, 0f, 8f, 0.35f);
        c.SlipResponse = Clamp(c.SlipResponse, 0f, 4f, 0.09f);
        c.SlipSettleFraction = Clamp(c.SlipSettleFraction, 0.01f, 1f, 0.65f);
        c.SlipTransitionScale = Clamp(c.SlipTransitionScale, 1f, 16f, 1.8f);
        c.SwingClearance = Clamp(c.SwingClearance, 0f, 2f, 0.075f);
        c.HeelStrikeAngle = Clamp(c.HeelStrikeAngle, -1.5f, 1.5f, 0.1f);
        c.HeelStrikeFraction = Clamp(c.HeelStrikeFraction, 0.001f, 1f, 0.1f);
        c.SoleSettleFraction = Clamp(c.SoleSettleFraction, 0.001f, 1f, 0.3f);
        c.ToeReleaseAngle = Clamp(c.ToeReleaseAngle, -1.5f, 1.5f, 0.12f);
        c.ToeReleaseStart = Clamp(c.ToeReleaseStart, 0f, 1f, 0.48f);
        c.ToeReleaseSpan = Clamp(c.ToeReleaseSpan, 0.001f, 1f, 0.12f);
        c.LandingReacquireDuration = Clamp(c.LandingReacquireDuration, 0f, 4f, 0.14f);
        return c;
    }

    /// <summary>
    /// System.Math.Clamp passes NaN through unchanged, so non-finite input is replaced first.
    /// Infinities also take the fallback rather than a bound.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? System.Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// Floor rather than %, so negatives wrap upward: -0.25 gives 0.75, where % would keep -0.25.
    /// </summary>
    private static float Wrap01(float value, float fallback) =>
        float.IsFinite(value) ? value - MathF.Floor(value) : fallback;

    /// <summary>Global multiplier on the stride; the speed match absorbs
    /// whatever this leaves behind onto the body.</summary>
    public float StrideLengthScale { get; set; } = 1f;

    /// <summary>Base fore/aft motion per planted chain at zero speed (m).</summary>
    public float StrideBase { get; set; } = 0.55f;

    /// <summary>Additional fore/aft motion per m/s of speed (m per m/s).</summary>
    public float StrideSpeedGain { get; set; } = 0.3f;

    /// <summary>Lower bound of the commanded half-stride (m).</summary>
    public float StrideMin { get; set; } = 0.25f;

    /// <summary>Upper bound of the commanded half-stride (m); kept >= <see cref="StrideMin"/>.</summary>
    public float StrideMax { get; set; } = 2.4f;

    /// <summary>How fast the commanded stride relaxes toward its target (1/s).</summary>
    public float StrideSmoothing { get; set; } = 0.16f;

    /// <summary>
    /// Initial offset of the declared `a` contact family in the shared cycle,
    /// as a fraction in [0,1). At 0.5 (default) declared-`a` and declared-`b`
    /// chains are half a cycle apart, so an alternating biped swings its
    /// feet in turn. At 0 both declared families walk forward together and
    /// the body hops. Other declared families continue at even offsets.
    /// </summary>
    public float PhaseOffset { get; set; } = 0.5f;

    /// <summary>
    /// Fraction of the cycle a given chain spends planted (its duty factor).
    /// Above 0.5 contacts overlap: 0.6 keeps one foot down while the other
    /// swings (walking). Below 0.5 there is an airborne flight phase (running).
    /// </summary>
    public float SupportFraction { get; set; } = 0.6f;

    /// <summary>
    /// Total pelvis bounce height (m) over a step: the pelvis is lifted at
    /// planted phases and dips at swing, meeting midway. 0 disables it.
    /// </summary>
    public float PelvisVerticalAmplitude { get; set; } = 0.42f;

    /// <summary>
    /// How fast the pelvis rises (1/s). Slow onset = relaxed, gentle rise;
    /// fast onset = snappy, athletic rise within the same cycle.
    /// </summary>
    public float PelvisRiseSmoothing { get; set; } = 0.13f;

    /// <summary>
    /// How fast the pelvis settles back down (1/s). Controls the falling
    /// half of the step independently of the rise.
    /// </summary>
    public float PelvisFallSmoothing { get; set; } = 0.03f;

    /// <summary>
    /// Time the pelvis bounce envelope takes to fade in once locomotion
    /// begins, so a standing start eases into the step. The envelope is a
    /// pure time function, never a response to the rig.
    /// </summary>
    public float PelvisEnvelopeRise { get; set; } = 0.42f;

    /// <summary>Pelvis vertical speed cap (m/s). Lower = relaxed default.</summary>
    public float PelvisMaxVerticalSpeed { get; set; } = 0.55f;

    /// <summary>Pelvis vertical acceleration cap (m/s^2).</summary>
    public float PelvisMaxVerticalAcceleration { get; set; } = 7f;

    /// <summary>Pelvis vertical jerk cap (m/s^3).</summary>
    public float PelvisMaxVerticalJerk { get; set; } = 110f;

    /// <summary>
    /// Amplitude of a small side-to-side pelvis sway (m) tied to the two
    /// declared contact families. 0 disables lateral drive.
    /// </summary>
    public float PelvisLateralAmplitude { get; set; } = 0.006f;

    /// <summary>How fast the lateral sway moves onto its target (1/s).</summary>
    public float PelvisLateralSmoothing { get; set; } = 0.1f;

    /// <summary>
    /// Strength of the authored contact row: how strongly the planted
    /// contact is driven at the locked world point. Low (0.5) trusts the
    /// foot to get there on its own; high (1) demands it and risks using
    /// deliberate bend to make it arrive.
    /// </summary>
    public float SupportLockStrength { get; set; } = 0.7f;

    /// <summary>
    /// Sideways slip (m) of a planted contact that is tolerated before it is
    /// corrected. 0 disables the tolerance.
    /// </summary>
    public float TangentialSlipTolerance { get; set; } = 0.045f;

    /// <summary>
    /// Scale of the slip threshold with sideways speed. Lower = longer,
    /// gentler straightening (more drift after a turn); higher = snappier
    /// (the body tracks straight).
    /// </summary>
    public float SlipSpeedScale { get; set; } = 0.35f;

    /// <summary>
    /// Factor by which the slip threshold is raised at the start of a planted
    /// interval, so freshly planted contacts ride along through a turn
    /// instead of snapping. Set 1 to disable (constant threshold).
    /// </summary>
    public float SlipTransitionScale { get; set; } = 1.8f;

    /// <summary>How fast the sideways offset is removed (1/s).</summary>
    public float SlipResponse { get; set; } = 0.09f;

    /// <summary>Fraction of a planted chain's duration over which its slip
    /// grows from zero to full severity while the chain is still moving - so
    /// a foot that slides briefly before planting is absorbed gradually
    /// instead of popping into a constraint the frame it becomes the support.</summary>
    public float SlipSettleFraction { get; set; } = 0.65f;

    /// <summary>
    /// Height (m) by which a swinging foot clears the ramp from its pickup
    /// to its placement.
    /// </summary>
    public float SwingClearance { get; set; } = 0.075f;

    /// <summary>
    /// Body pitch (rad) layered onto the bedding rotation as each contact
    /// first takes its new place, decaying to nothing inside
    /// HeelStrikeFraction. It is what turns a step into
    /// footfall -> recoil -> travel instead of glide -> abrupt stop.
    /// Zero disables it.
    /// </summary>
    public float HeelStrikeAngle { get; set; } = 0.1f;

    /// <summary>
    /// Fraction of a planted chain's duration over which the heel strike
    /// pitch decays.
    /// </summary>
    public float HeelStrikeFraction { get; set; } = 0.1f;

    /// <summary>
    /// Sanitized keeps this fraction in [0.001, 1], so it is never zero.
    /// </summary>
    public float SoleSettleFraction { get; set; } = 0.3f;

    /// <summary>
    /// Body pitch (rad) carried while a sole is about to leave, decaying
    /// over the whole toe-off window. It is what makes the toes THRUST:
    /// with none, the body turns over ON TOP of the foot and the stride
    /// ends in a brace against the stance leg - no propulsion can be
    /// authored from the chest. The two fractions below place it.
    /// </summary>
    public float ToeReleaseAngle { get; set; } = 0.12f;

    /// <summary>Where in a planted chain's duration the toe push begins.</summary>
    public float ToeReleaseStart { get; set; } = 0.48f;

    /// <summary>How much of the duration the toe push decays over
    /// (the release is its window end).</summary>
    public float ToeReleaseSpan { get; set; } = 0.12f;

    /// <summary>
    /// Sanitized keeps this in [0, 4]; zero is allowed.
    /// </summary>
    public float LandingReacquireDuration { get; set; } = 0.14f;
}
