/*
 * Builds the shipped reference gait control sets and motion profiles. Every factory method returns
 * freshly constructed objects, so callers can edit a result without touching other presets. Each
 * gait preset sets only some properties; the rest keep the defaults declared on GaitControls.
 * Profiles are assembled from chains made by the Leg helper, with gait groups "a" and "b", and
 * their Gaits dictionaries are keyed by the name constants that MotionProfile.ResolveGait matches
 * case-insensitively. All() instantiates every profile preset once and indexes the results by
 * profile name.
 */
using System;
using System.Collections.Generic;

namespace ElvoLin.Core.Motion;

/// <summary>
/// Self-contained, rig-independent reference profiles. Bone names deliberately contain side
/// prefixes (<c>l_</c>, <c>l1_</c>, <c>fl_</c>) so name resolution stays explicit.
/// </summary>
public static class MotionProfilePresets
{
    // Stable gait preset names (case-insensitive lookup via resolver).
    /// <summary>Crouch gait name key.</summary>
    public const string Crouch = "crouch";
    /// <summary>Walk gait name key.</summary>
    public const string Walk = "walk";
    /// <summary>Brisk walk gait name key.</summary>
    public const string BriskWalk = "brisk_walk";
    /// <summary>Run gait name key.</summary>
    public const string Run = "run";
    /// <summary>Wolf trot gait name key.</summary>
    public const string WolfTrot = "wolf";
    /// <summary>Spider walk gait name key.</summary>
    public const string SpiderWalk = "spider";

    /// <summary>Default walk controls.</summary>
    public static GaitControls DefaultGaitControls() => new();

    /// <summary>Slow, low, heavy crouching gait.</summary>
    public static GaitControls CrouchGait() => new()
    {
        CadenceScale = 0.9f,
        CadenceResponse = 2.2f,
        MinCadence = 0.18f,
        MaxCadence = 1.6f,
        StrideBase = 0.34f,
        StrideSpeedGain = 0.22f,
        StrideMax = 1.1f,
        SupportFraction = 0.68f,
        PelvisVerticalAmplitude = 0.22f,
        PelvisRiseSmoothing = 0.16f,
        PelvisFallSmoothing = 0.10f,
        PelvisMaxVerticalSpeed = 0.32f,
        PelvisMaxVerticalAcceleration = 4.5f,
        PelvisMaxVerticalJerk = 70f,
        PelvisLateralAmplitude = 0.004f,
        SwingClearance = 0.040f,
        HeelStrikeAngle = 0.05f,
        ToeReleaseAngle = 0.07f,
        TangentialSlipTolerance = 0.03f
    };

    /// <summary>Slow, controlled human walk (baseline tier).</summary>
    public static GaitControls WalkGait() => new()
    {
        CadenceScale = 1.0f,
        CadenceResponse = 2.5f,
        MinCadence = 0.22f,
        MaxCadence = 1.9f,
        StrideBase = 0.55f,
        StrideSpeedGain = 0.30f,
        StrideMax = 1.7f,
        SupportFraction = 0.62f,
        PelvisVerticalAmplitude = 0.40f,
        PelvisRiseSmoothing = 0.13f,
        PelvisFallSmoothing = 0.10f,
        PelvisMaxVerticalSpeed = 0.50f,
        PelvisMaxVerticalAcceleration = 6.5f,
        PelvisMaxVerticalJerk = 100f,
        PelvisLateralAmplitude = 0.006f,
        SwingClearance = 0.070f
    };

    /// <summary>Brisk walk tier.</summary>
    public static GaitControls BriskWalkGait() => new()
    {
        CadenceScale = 1.0f,
        CadenceResponse = 2.8f,
        MinCadence = 0.26f,
        MaxCadence = 2.2f,
        StrideBase = 0.66f,
        StrideSpeedGain = 0.32f,
        StrideMax = 2.0f,
        SupportFraction = 0.56f,
        PelvisVerticalAmplitude = 0.45f,
        PelvisRiseSmoothing = 0.11f,
        PelvisMaxVerticalSpeed = 0.62f,
        PelvisMaxVerticalAcceleration = 8.0f,
        PelvisMaxVerticalJerk = 130f,
        PelvisLateralAmplitude = 0.007f,
        SwingClearance = 0.085f,
        TangentialSlipTolerance = 0.05f
    };

    /// <summary>Run tier — short stance, faster heel strike / toe release.</summary>
    public static GaitControls RunGait() => new()
    {
        CadenceScale = 1.0f,
        CadenceResponse = 3.2f,
        MinCadence = 0.32f,
        MaxCadence = 2.6f,
        StrideBase = 0.85f,
        StrideSpeedGain = 0.34f,
        StrideMax = 2.6f,
        SupportFraction = 0.42f,
        PelvisVerticalAmplitude = 0.55f,
        PelvisRiseSmoothing = 0.085f,
        PelvisFallSmoothing = 0.09f,
        PelvisMaxVerticalSpeed = 0.95f,
        PelvisMaxVerticalAcceleration = 12f,
        PelvisMaxVerticalJerk = 190f,
        PelvisLateralAmplitude = 0.005f,
        SwingClearance = 0.120f,
        HeelStrikeAngle = 0.13f,
        ToeReleaseAngle = 0.17f,
        ToeReleaseStart = 0.34f,
        TangentialSlipTolerance = 0.06f,
        SlipSpeedScale = 0.45f
    };

    /// <summary>Higher-cadence diagonal quadruped gait.</summary>
    public static GaitControls WolfGait() => new()
    {
        CadenceScale = 1.15f,
        CadenceResponse = 3.5f,
        MinCadence = 0.30f,
        MaxCadence = 3.2f,
        StrideBase = 0.60f,
        StrideSpeedGain = 0.34f,
        StrideMax = 2.1f,
        SupportFraction = 0.52f,
        PelvisVerticalAmplitude = 0.30f,
        PelvisRiseSmoothing = 0.10f,
        PelvisFallSmoothing = 0.09f,
        PelvisMaxVerticalSpeed = 0.55f,
        PelvisMaxVerticalAcceleration = 8.0f,
        PelvisMaxVerticalJerk = 130f,
        PelvisLateralAmplitude = 0.003f,
        SwingClearance = 0.075f,
        HeelStrikeAngle = 0.040f,
        ToeReleaseAngle = 0.06f
    };

    /// <summary>High-support insectoid alternating gait.</summary>
    public static GaitControls SpiderGait() => new()
    {
        CadenceScale = 1.25f,
        CadenceResponse = 4.0f,
        MinCadence = 0.35f,
        MaxCadence = 3.6f,
        StrideBase = 0.42f,
        StrideSpeedGain = 0.26f,
        StrideMax = 1.4f,
        SupportFraction = 0.62f,
        PelvisVerticalAmplitude = 0.12f,
        PelvisRiseSmoothing = 0.14f,
        PelvisFallSmoothing = 0.10f,
        PelvisMaxVerticalSpeed = 0.28f,
        PelvisMaxVerticalAcceleration = 4.0f,
        PelvisMaxVerticalJerk = 60f,
        PelvisLateralAmplitude = 0.002f,
        SwingClearance = 0.055f,
        HeelStrikeAngle = 0.020f,
        ToeReleaseAngle = 0.030f,
        SupportLockStrength = 0.8f,
        TangentialSlipTolerance = 0.03f
    };

    /// <summary>Humanoid reference profile (2 feet).</summary>
    public static MotionProfile Humanoid() => new()
    {
        Name = "humanoid_alternating_step",
        BodyBone = "hips",
        DefaultGait = Walk,
        Chains =
        {
            Leg("leg_l", "l_thigh", "l_shin", "l_foot", "l_toe", "a"),
            Leg("leg_r", "r_thigh", "r_shin", "r_foot", "r_toe", "b")
        },
        Gaits =
        {
            [Crouch] = CrouchGait(),
            [Walk] = WalkGait(),
            [BriskWalk] = BriskWalkGait(),
            [Run] = RunGait()
        }
    };

    /// <summary>Four-leg diagonal gait.</summary>
    public static MotionProfile Wolf() => new()
    {
        Name = "wolf_diagonal_gait",
        BodyBone = "spine",
        DefaultGait = WolfTrot,
        Chains =
        {
            Leg("leg_fl", "fl_upper", "fl_lower", "fl_foot", null, "a"),
            Leg("leg_hr", "hr_upper", "hr_lower", "hr_foot", null, "a"),
            Leg("leg_fr", "fr_upper", "fr_lower", "fr_foot", null, "b"),
            Leg("leg_hl", "hl_upper", "hl_lower", "hl_foot", null, "b")
        },
        Gaits =
        {
            [WolfTrot] = WolfGait(),
            [Walk] = WolfGait(),
            [Run] = WolfGait()
        }
    };

    /// <summary>Eight-leg grouped gait: each group of four legs steps together.</summary>
    public static MotionProfile Spider()
    {
        // Built with a loop, not an initializer, because the eight chains follow one naming
        // pattern; DefaultGait is SpiderWalk, which is one of the three gait keys added below, so
        // ResolveGait finds it as the fallback.
        var p = new MotionProfile { Name = "spider_alternating_support", BodyBone = "abdomen", DefaultGait = SpiderWalk };
        // Four iterations add eight chains in the order l1, r1, l2, r2, l3, r3, l4, r4, so the
        // first chain puts "a" first in the grounded group list built by ResolvePhaseOffset.
        for (var i = 1; i <= 4; i++)
        {
            // Odd indices put the left leg in "a" and even indices put it in "b". Example: l1 and
            // l3 go to "a", l2 and l4 go to "b". Coxa and femur form the bone list, tarsus is the
            // endpoint, and there is no tip.
            p.Chains.Add(Leg($"leg_l{i}", $"l{i}_coxa", $"l{i}_femur", $"l{i}_tarsus", null, i % 2 == 1 ? "a" : "b"));
            // The right leg always takes the group opposite its same-index left leg. The result is
            // "a" = l1, r2, l3, r4 and "b" = r1, l2, r3, l4. With two groups, ResolvePhaseOffset
            // gives "a" phase 0 and "b" the gait's PhaseOffset, which defaults to 0.5.
            p.Chains.Add(Leg($"leg_r{i}", $"r{i}_coxa", $"r{i}_femur", $"r{i}_tarsus", null, i % 2 == 1 ? "b" : "a"));
        }
        // Each key gets its own SpiderGait() instance, so editing the controls under one name does
        // not change the others.
        p.Gaits[SpiderWalk] = SpiderGait();
        p.Gaits[Walk] = SpiderGait(); // walk-name fallback so generic player selectors resolve
        // Run gets the same spider parameters as walk; this profile has no distinct faster tier.
        p.Gaits[Run] = SpiderGait();
        // The profile leaves Axes at their defaults: +Y up, +Z forward and one unit per metre.
        return p;
    }

    /// <summary>Custom rig whose body and limb names match no common humanoid convention.</summary>
    public static MotionProfile CustomBoneNameExample() => new()
    {
        Name = "custom_bone_names",
        BodyBone = "govde",
        DefaultGait = Walk,
        Chains =
        {
            Leg("bacak_sol", "sol_ust", "sol_alt", "sol_ayak", "sol_parmak", "a"),
            Leg("bacak_sag", "sag_ust", "sag_alt", "sag_ayak", "sag_parmak", "b")
        },
        Gaits =
        {
            [Walk] = WalkGait(),
            [Run] = RunGait()
        }
    };

    /// <summary>Endpoint-only profile, with contacts supplied separately by caller code.</summary>
    public static MotionProfile EndpointOnlyExample() => new()
    {
        Name = "endpoint_only",
        DefaultGait = Walk,
        Chains = new List<LimbChainDefinition>
        {
            new()
            {
                // Endpoint-only chains leave Bones empty and treat Endpoint as a key supplied by
                // caller code, not a bone name. Grounded, BendDirection and PhaseOffset keep their
                // defaults, so the phase is derived from groups "a" and "b".
                Name = "foot_l",
                Kind = LimbChainKind.Endpoint,
                Endpoint = "contact_l",
                GaitGroup = "a",
                ReachLimit = 1f
            },
            new()
            {
                Name = "foot_r",
                Kind = LimbChainKind.Endpoint,
                Endpoint = "contact_r",
                GaitGroup = "b",
                ReachLimit = 1f
            }
        },
        Gaits = { [Walk] = WalkGait() }
    };

    /// <summary>All shipped presets by exact name.</summary>
    public static IReadOnlyDictionary<string, MotionProfile> All()
    {
        // The comparer is ordinal, so lookups here need the exact-case profile name. This differs
        // from the case-insensitive gait lookup in ResolveGait.
        var all = new Dictionary<string, MotionProfile>(StringComparer.Ordinal);
        // Every call builds new instances of all five profiles. Entries are assigned by indexer,
        // so a duplicate Name would overwrite an earlier one rather than throw; the shown names
        // are all distinct, which gives five entries.
        foreach (var profile in new[] { Humanoid(), Wolf(), Spider(), CustomBoneNameExample(), EndpointOnlyExample() })
            all[profile.Name] = profile;
        // The dictionary is returned through a read-only interface, but each profile inside it is
        // a fresh, mutable object owned by the caller.
        return all;
    }

    /// <summary>
    /// Bones holds only the root and middle bones, and the endpoint is stored separately.
    /// ReachLimit stays 0, ContactOffset stays zero, PhaseOffset stays at the negative sentinel
    /// (phase derived from groups) and Grounded stays true. Each call creates a new BendDirection
    /// array, so chains never share it.
    /// </summary>
    private static LimbChainDefinition Leg(string name, string root, string middle, string endpoint, string? tip,
        string group) => new()
    {
        Name = name,
        Kind = LimbChainKind.Articulated,
        Bones = new List<string> { root, middle },
        Endpoint = endpoint,
        Tip = tip,
        BendDirection = new[] { 0f, 0f, 1f },
        GaitGroup = group
    };
}
