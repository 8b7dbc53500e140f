/*
 * Defines the shared string vocabulary for motion quality evaluation: gate outcomes and a rule for
 * merging them, plus stage, finding-code, category, confidence, contact, note, scope and severity
 * identifiers and one straightness tolerance. HumanoidBoneMap builds left and right limb name sets
 * from an "l" or "r" prefix, so humanoid bone names follow a single pattern. EvaluatorBuild
 * exposes the assembly's informational version, or "unknown" when it has none.
 */
using System.Reflection;

namespace ElvoLin.Core.Quality;

public sealed record HumanoidLimbNames(
    string UpperArm,
    string Forearm,
    string Hand,
    string Thigh,
    string Shin,
    string Foot);

public sealed record HumanoidBoneMap(string BendReference, HumanoidLimbNames Left, HumanoidLimbNames Right)
{
    /// <summary>
    /// Standard("chest") puts l_upperarm, l_forearm, l_hand, l_thigh, l_shin and l_foot on Left and
    /// the matching r_ names on Right. Only the bend reference can be changed.
    /// </summary>
    public static HumanoidBoneMap Standard(string bendReference = "chest") =>
        new(bendReference, Side("l"), Side("r"));

    private static HumanoidLimbNames Side(string s) =>
        new(s + "_upperarm", s + "_forearm", s + "_hand", s + "_thigh", s + "_shin", s + "_foot");
}

public static class QualityVocabulary
{
    /// <summary>
    /// Evaluated once when the type initializes; if the assembly carries no
    /// AssemblyInformationalVersionAttribute, the value falls back to "unknown".
    /// </summary>
    public static string EvaluatorBuild { get; } =
        (Attribute.GetCustomAttribute(typeof(QualityVocabulary).Assembly,
            typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute)
        ?.InformationalVersion ?? "unknown";
    public static class Gate
    {
        public const string Pass = "pass";
        public const string Fail = "fail";
        public const string Unknown = "unknown";
        public const string NotApplicable = "not_applicable";
        /// <summary>
        /// Fail anywhere wins, and not_applicable entries are skipped. The result is Pass only when
        /// at least one gate is applicable and every applicable one is Pass. [pass, not_applicable]
        /// gives pass, [pass, unknown] gives unknown, [pass, fail] gives fail, and an empty or
        /// all-not_applicable input gives unknown.
        /// </summary>
        public static string Merge(IEnumerable<string> gates)
        {
            var saw = false; var applicable = false;
            foreach (var g in gates)
            {
                // Returning here stops the enumeration, so gates after the first fail are never
                // read.
                if (g == Fail) return Fail;
                if (g == NotApplicable) continue;
                applicable = true;
                // Any applicable value other than Pass, including Unknown or an unrecognized
                // string, prevents a Pass result.
                if (g != Pass) saw = true;
            }
            return saw || !applicable ? Unknown : Pass;
        }
    }
    public static class Stages
    {
        public const string Authored = "authored"; public const string Final = "final";
        public const string FinalJoints = "final-joints"; public const string Presented = "presented";
        public const string PresentedJoints = "presented-joints"; public const string Rendered = "rendered";
        /// <summary>
        /// Lists all six stage constants in declared order, from authored to rendered, behind a
        /// read-only wrapper.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[] { Authored, Final, FinalJoints, Presented, PresentedJoints, Rendered });
    }
    public static class Codes
    {
        public const string InvalidTransform = "invalid_transform"; public const string SegmentLength = "segment_length";
        public const string SelfPenetration = "self_penetration"; public const string SurfaceIntersection = "surface_intersection";
        public const string ProxyOverlap = "proxy_overlap"; public const string BetweenSampleCrossing = "between_sample_crossing";
        public const string BendBranchFlip = "bend_branch_flip"; public const string RotationEnvelope = "rotation_envelope";
        public const string AngularSpeed = "angular_speed"; public const string AngularAcceleration = "angular_acceleration";
        public const string SwingEnvelope = "swing_envelope";
        public const string TwistLowerLimit = "twist_lower_limit";
        public const string TwistUpperLimit = "twist_upper_limit";
        public const string SupportDisplacement = "support_displacement";
        public const string GripDrift = "grip_drift"; public const string FootSlide = "foot_slide"; public const string BilateralReach = "bilateral_reach";
        /// <summary>
        /// Holds all seventeen code constants above in declared order. A new code must be added
        /// here as well as declared, or anything enumerating All will not see it.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = Array.AsReadOnly(new[] { InvalidTransform, SegmentLength, SelfPenetration, SurfaceIntersection, ProxyOverlap, BetweenSampleCrossing, BendBranchFlip, RotationEnvelope, AngularSpeed, AngularAcceleration, SwingEnvelope, TwistLowerLimit, TwistUpperLimit, SupportDisplacement, GripDrift, FootSlide, BilateralReach });
    }
    public static class Category { public const string Smoothness = "smoothness"; public const string Stability = "stability"; public const string Contact = "contact"; public const string Balance = "balance"; }
    public static class Confidence { public const string Measured = "measured"; public const string Proxy = "proxy"; public const string Surface = "surface"; public const string Interpolated = "interpolated"; }
    public static class ContactKind { public const string Plant = "plant"; public const string Grip = "grip"; }
    public static class Contacts { public const string LeftPlant = "l_plant"; public const string RightPlant = "r_plant"; }
    public static class Notes
    {
        public const string SequenceIncomplete = "sequence_incomplete";
        public const string InsufficientFrames = "insufficient_frames";
        /// <summary>
        /// Unlike the other notes, this value ends in a colon and is named as a prefix rather than
        /// a complete note.
        /// </summary>
        public const string MissingStagePrefix = "missing_stage:";
        public const string MissingProfile = "missing_profile";
        public const string NoSegmentRules = "no_segment_rules";
        public const string NoCollisionRules = "no_collision_rules";
        public const string SamplingGap = "sampling_gap";
    }
    public static class Scope
    {
        /// <summary>
        /// Each scope value joins a scope label and a reason with a colon.
        /// </summary>
        public const string RequirementsOnly = "requirements_only:pose_quality_profile_not_declared";
        public const string JointsOnly = "joints_only:collision_volumes_not_declared";
    }
    public const float StraightTolerance = 0.02f;

    /// <summary>
    /// Severity.Gate holds "gate" and is distinct from the Gate class of pass/fail outcomes above.
    /// </summary>
    public static class Severity { public const string Gate = "gate"; public const string Warning = "warning"; }
}
