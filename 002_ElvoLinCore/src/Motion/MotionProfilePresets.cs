/*
 * Builds the named gait parameter packs and five example motion profiles. Each gait factory
 * returns a new GaitControls that overrides only some fields, so every unlisted field keeps its
 * class default. The profile factories build their chains with Leg, sort them into gait groups "a"
 * and "b", and register gaits under the name constants. MotionProfile.ResolveGait later looks up
 * those keys ignoring case. All() calls every profile factory once and indexes the results by
 * profile Name.
 */
using System.Collections.Generic;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Motion;

/// <summary>Procedural Crouch/Walk/Brisk Walk/Run/Wolf/Spider gaits and example profiles.</summary>
public static class MotionProfilePresets
{
    /// <summary>
    /// These strings serve as keys in MotionProfile.Gaits and as DefaultGait values, and
    /// ResolveGait compares them case-insensitively.
    /// </summary>
    public const string Crouch = "crouch";
    public const string Walk = "walk";
    public const string BriskWalk = "brisk_walk";
    public const string Run = "run";
    public const string WolfTrot = "wolf";
    public const string SpiderWalk = "spider";

    /// <summary>
    /// ResolveGait returns this as its last fallback when neither the requested gait nor
    /// DefaultGait is found; each call makes a new instance.
    /// </summary>
    public static GaitControls DefaultGaitControls() => new();

    /// <summary>
    /// Crouch shortens strides (StrideBase 0.34, StrideMax 1.1) and raises SupportFraction to 0.68,
    /// so planted phases overlap longer. StrideMin stays at the default 0.25.
    /// </summary>
    public static GaitControls CrouchGait() => new()
    {
        CadenceScale = 0.9f, CadenceResponse = 2.2f, MinCadence = 0.18f, MaxCadence = 1.6f,
        StrideBase = 0.34f, StrideSpeedGain = 0.22f, StrideMax = 1.1f, SupportFraction = 0.68f,
        PelvisVerticalAmplitude = 0.22f, PelvisRiseSmoothing = 0.16f, PelvisFallSmoothing = 0.1f,
        PelvisMaxVerticalSpeed = 0.32f, PelvisMaxVerticalAcceleration = 4.5f, PelvisMaxVerticalJerk = 70f,
        PelvisLateralAmplitude = 0.004f, SwingClearance = 0.04f, HeelStrikeAngle = 0.05f,
        ToeReleaseAngle = 0.07f, TangentialSlipTolerance = 0.03f,
    };

    public static GaitControls WalkGait() => new()
    {
        CadenceScale = 1f, CadenceResponse = 2.5f, MinCadence = 0.22f, MaxCadence = 1.9f,
        StrideBase = 0.55f, StrideSpeedGain = 0.3f, StrideMax = 1.7f, SupportFraction = 0.62f,
        PelvisVerticalAmplitude = 0.4f, PelvisRiseSmoothing = 0.13f, PelvisFallSmoothing = 0.1f,
        PelvisMaxVerticalSpeed = 0.5f, PelvisMaxVerticalAcceleration = 6.5f, PelvisMaxVerticalJerk = 100f,
        PelvisLateralAmplitude = 0.006f, SwingClearance = 0.07f,
    };

    public static GaitControls BriskWalkGait() => new()
    {
        CadenceScale = 1f, CadenceResponse = 2.8f, MinCadence = 0.26f, MaxCadence = 2.2f,
        StrideBase = 0.66f, StrideSpeedGain = 0.32f, StrideMax = 2.0f, SupportFraction = 0.56f,
        PelvisVerticalAmplitude = 0.45f, PelvisRiseSmoothing = 0.11f, PelvisMaxVerticalSpeed = 0.62f,
        PelvisMaxVerticalAcceleration = 8f, PelvisMaxVerticalJerk = 130f, PelvisLateralAmplitude = 0.007f,
        SwingClearance = 0.085f, TangentialSlipTolerance = 0.05f,
    };

    /// <summary>
    /// SupportFraction 0.42 is below 0.5, which gives each cycle an airborne phase. ToeReleaseStart
    /// 0.34 starts the toe push earlier in stance than the default 0.48.
    /// </summary>
    public static GaitControls RunGait() => new()
    {
        CadenceScale = 1f, CadenceResponse = 3.2f, MinCadence = 0.32f, MaxCadence = 2.6f,
        StrideBase = 0.85f, StrideSpeedGain = 0.34f, StrideMax = 2.6f, SupportFraction = 0.42f,
        PelvisVerticalAmplitude = 0.55f, PelvisRiseSmoothing = 0.085f, PelvisFallSmoothing = 0.09f,
        PelvisMaxVerticalSpeed = 0.95f, PelvisMaxVerticalAcceleration = 12f, PelvisMaxVerticalJerk = 190f,
        PelvisLateralAmplitude = 0.005f, SwingClearance = 0.12f, HeelStrikeAngle = 0.13f,
        ToeReleaseAngle = 0.17f, ToeReleaseStart = 0.34f, TangentialSlipTolerance = 0.06f,
        SlipSpeedScale = 0.45f,
    };

    /// <summary>
    /// SupportFraction 0.52 sits only just above 0.5, so the two diagonal pairs overlap on the
    /// ground for a short time.
    /// </summary>
    public static GaitControls WolfGait() => new()
    {
        CadenceScale = 1.15f, CadenceResponse = 3.5f, MinCadence = 0.3f, MaxCadence = 3.2f,
        StrideBase = 0.6f, StrideSpeedGain = 0.34f, StrideMax = 2.1f, SupportFraction = 0.52f,
        PelvisVerticalAmplitude = 0.3f, PelvisRiseSmoothing = 0.1f, PelvisFallSmoothing = 0.09f,
        PelvisMaxVerticalSpeed = 0.55f, PelvisMaxVerticalAcceleration = 8f, PelvisMaxVerticalJerk = 130f,
        PelvisLateralAmplitude = 0.003f, SwingClearance = 0.075f, HeelStrikeAngle = 0.04f,
        ToeReleaseAngle = 0.06f,
    };

    public static GaitControls SpiderGait() => new()
    {
        CadenceScale = 1.25f, CadenceResponse = 4f, MinCadence = 0.35f, MaxCadence = 3.6f,
        StrideBase = 0.42f, StrideSpeedGain = 0.26f, StrideMax = 1.4f, SupportFraction = 0.62f,
        PelvisVerticalAmplitude = 0.12f, PelvisRiseSmoothing = 0.14f, PelvisFallSmoothing = 0.1f,
        PelvisMaxVerticalSpeed = 0.28f, PelvisMaxVerticalAcceleration = 4f, PelvisMaxVerticalJerk = 60f,
        PelvisLateralAmplitude = 0.002f, SwingClearance = 0.055f, HeelStrikeAngle = 0.02f,
        ToeReleaseAngle = 0.03f, SupportLockStrength = 0.8f, TangentialSlipTolerance = 0.03f,
    };

    public static MotionProfile Humanoid() => new()
    {
        Name = "humanoid_alternating_step", BodyBone = "hips", DefaultGait = Walk,
        Chains = { Leg("leg_l", "l_thigh", "l_shin", "l_foot", "l_toe", "a"), Leg("leg_r", "r_thigh", "r_shin", "r_foot", "r_toe", "b") },
        Gaits = { [Crouch] = CrouchGait(), [Walk] = WalkGait(), [BriskWalk] = BriskWalkGait(), [Run] = RunGait() },
    };

    /// <summary>
    /// Diagonal legs share a group: front-left with hind-right in "a", front-right with hind-left
    /// in "b". With two grounded groups, ResolvePhaseOffset puts "a" at 0 and "b" at the gait's
    /// PhaseOffset (0.5 by default). Each gait key gets its own WolfGait instance, so editing one
    /// key does not change the others.
    /// </summary>
    public static MotionProfile Wolf() => new()
    {
        Name = "wolf_diagonal_gait", BodyBone = "spine", DefaultGait = WolfTrot,
        Chains =
        {
            Leg("leg_fl", "fl_upper", "fl_lower", "fl_foot", null, "a"),
            Leg("leg_hr", "hr_upper", "hr_lower", "hr_foot", null, "a"),
            Leg("leg_fr", "fr_upper", "fr_lower", "fr_foot", null, "b"),
            Leg("leg_hl", "hl_upper", "hl_lower", "hl_foot", null, "b"),
        },
        Gaits = { [WolfTrot] = WolfGait(), [Walk] = WolfGait(), [Run] = WolfGait() },
    };

    /// <summary>
    /// Groups alternate along each side and across the body. For example, l1 and r2 are in "a",
    /// while r1 and l2 are in "b". Because l1 is added first, "a" is the first group found, so it
    /// resolves to phase offset 0.
    /// </summary>
    public static MotionProfile Spider()
    {
        // The profile is built step by step because its eight chains come from the loop below.
        var profile = new MotionProfile { Name = "spider_alternating_support", BodyBone = "abdomen", DefaultGait = SpiderWalk };
        for (int leg = 1; leg <= 4; leg++)
        {
            profile.Chains.Add(Leg($"leg_l{leg}", $"l{leg}_coxa", $"l{leg}_femur", $"l{leg}_tarsus", null, leg % 2 == 1 ? "a" : "b"));
            profile.Chains.Add(Leg($"leg_r{leg}", $"r{leg}_coxa", $"r{leg}_femur", $"r{leg}_tarsus", null, leg % 2 == 1 ? "b" : "a"));
        }
        profile.Gaits[SpiderWalk] = SpiderGait();
        profile.Gaits[Walk] = SpiderGait();
        profile.Gaits[Run] = SpiderGait();
        return profile;
    }

    /// <summary>
    /// Uses the same Leg layout as Humanoid with different bone names, because chains refer to
    /// bones only by the strings given here.
    /// </summary>
    public static MotionProfile CustomBoneNameExample() => new()
    {
        Name = "custom_bone_names", BodyBone = "govde", DefaultGait = Walk,
        Chains = { Leg("bacak_sol", "sol_ust", "sol_alt", "sol_ayak", "sol_parmak", "a"), Leg("bacak_sag", "sag_ust", "sag_alt", "sag_ayak", "sag_parmak", "b") },
        Gaits = { [Walk] = WalkGait(), [Run] = RunGait() },
    };

    /// <summary>
    /// Endpoint chains leave Bones as the default empty list and set ReachLimit to 1. BodyBone is
    /// not set, so it stays null.
    /// </summary>
    public static MotionProfile EndpointOnlyExample() => new()
    {
        Name = "endpoint_only", DefaultGait = Walk,
        Chains =
        {
            new LimbChainDefinition { Name = "foot_l", Kind = LimbChainKind.Endpoint, Endpoint = "contact_l", GaitGroup = "a", ReachLimit = 1f },
            new LimbChainDefinition { Name = "foot_r", Kind = LimbChainKind.Endpoint, Endpoint = "contact_r", GaitGroup = "b", ReachLimit = 1f },
        },
        Gaits = { [Walk] = WalkGait() },
    };

    /// <summary>
    /// Each call builds new profiles. Keys compare ordinally, and because the indexer assigns, a
    /// later profile with the same Name would replace an earlier one.
    /// </summary>
    public static IReadOnlyDictionary<string, MotionProfile> All()
    {
        var result = new Dictionary<string, MotionProfile>(StringComparer.Ordinal);
        foreach (var profile in new[] { Humanoid(), Wolf(), Spider(), CustomBoneNameExample(), EndpointOnlyExample() })
            result[profile.Name] = profile;
        return result;
    }

    /// <summary>
    /// Bones holds only the root and middle joints, and the endpoint is stored separately.
    /// PhaseOffset keeps its default of -1, so the phase comes from the gait group.
    /// </summary>
    private static LimbChainDefinition Leg(string name, string root, string middle, string endpoint, string? tip, string group) => new()
    {
        Name = name, Kind = LimbChainKind.Articulated,
        Bones = new List<string> { root, middle }, Endpoint = endpoint, Tip = tip,
        BendDirection = new float[] { 0, 0, 1 }, GaitGroup = group,
    };
}
