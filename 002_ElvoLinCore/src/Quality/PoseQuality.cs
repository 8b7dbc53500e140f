/*
 * Holds the data model for pose quality checks: an input sequence, the rule profile it is judged
 * by, and the report that results. A PoseQualitySequence holds time-ordered QualityFrames. Each
 * frame maps stage names to a QualityPose of joints, contacts and surfaces. PoseQualityProfile
 * groups the rule lists, each rule naming joints by string. PoseQualityReport collects
 * QualityFindings and QualityIssues, and passes only when there are no issues.
 */
using System.Reflection;
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Quality;

public sealed class PoseQualitySequence
{
    public int SchemaVersion { get; set; } = 1;
    public PoseQualityProfile Profile { get; set; } = null!;
    public string SourceRevision { get; set; } = "";
    public string PreparedHash { get; set; } = "";
    /// <summary>
    /// PoseQualitySampling.FromSampledClip sets this false whenever it adds a coverage note.
    /// </summary>
    public bool Complete { get; set; } = true;
    public List<string> CoverageNotes { get; set; } = new();
    public List<string> ScopeLimits { get; set; } = new();
    /// <summary>
    /// The default holds only "authored", the same stage key that
    /// PoseQualitySampling.FromSampledClip writes into every frame.
    /// </summary>
    public List<string> StageOrder { get; set; } = new() { "authored" };
    public List<QualityFrame> Frames { get; set; } = new();
}

public sealed class QualityFrame
{
    public double Seconds { get; set; }
    public string Phase { get; set; } = "";
    public bool ResetHistory { get; set; }
    /// <summary>
    /// Keys are stage names such as "authored", and each maps to that stage's pose for this
    /// instant.
    /// </summary>
    public Dictionary<string, QualityPose> Stages { get; set; } = new();
}

public sealed class QualityPose
{
    /// <summary>
    /// Joints are keyed by name, and the same names are used as parents in MotionRequirementSet and
    /// in rule fields such as Start, End and Joint.
    /// </summary>
    public Dictionary<string, QualityJoint> Joints { get; set; } = new();
    public Dictionary<string, QualityContact> Contacts { get; set; } = new();
    public Dictionary<string, QualitySurface> Surfaces { get; set; } = new();
}

public sealed class QualityJoint
{
    /// <summary>
    /// FromBones always fills three world-space components (X, Y, Z).
    /// </summary>
    public float[] Position { get; set; } = Array.Empty<float>();
    /// <summary>
    /// The rotation is relative to the parent as X, Y, Z, W, matching the Quaternion constructor
    /// order. FromBones leaves it empty when no valid local rotation can be derived, and consumers
    /// must treat an empty array as unavailable.
    /// </summary>
    public float[] LocalRotation { get; set; } = Array.Empty<float>();
}

public sealed class QualityContact
{
    public bool Active { get; set; }
    /// <summary>
    /// This stays null unless the producer sets it.
    /// </summary>
    public string? InactiveReason { get; set; }
    public float[] Actual { get; set; } = Array.Empty<float>();
    public float[] Target { get; set; } = Array.Empty<float>();
}

public sealed class QualitySurface
{
    public bool Closed { get; set; }
    public float[][] Vertices { get; set; } = Array.Empty<float[]>();
    /// <summary>
    /// The entries are integer indices into Vertices.
    /// </summary>
    public int[] Triangles { get; set; } = Array.Empty<int>();
}

/// <summary>
/// Lists are empty by default, so a new profile holds no rules. The limits below have fixed
/// defaults: a 0.04 s sample gap (one frame at 25 fps), a sweep depth of 8 and 100,000 surface
/// tests.
/// </summary>
public sealed class PoseQualityProfile
{
    /// <summary>
    /// This is a constant and is not serialized with the profile.
    /// </summary>
    public const int SurfaceTestCeiling = 200_000_000;
    public string Id { get; set; } = "";
    public string Family { get; set; } = "custom";
    public List<QualitySegmentRule> Segments { get; set; } = new();
    public List<QualityCollisionRule> Collisions { get; set; } = new();
    public List<QualityBendRule> Bends { get; set; } = new();
    public List<QualityRotationRule> Rotations { get; set; } = new();
    public List<QualitySwingTwistRule> SwingTwists { get; set; } = new();
    public List<QualityContactRule> Contacts { get; set; } = new();
    public List<QualityBalanceRule> Balance { get; set; } = new();
    public double MaxSampleGapSeconds { get; set; } = 0.04;
    public int MaxSweepDepth { get; set; } = 8;
    public int MaxSurfaceTests { get; set; } = 100_000;
}

public sealed class QualitySegmentRule
{
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    /// <summary>
    /// The rest length has no default, so it starts at 0.
    /// </summary>
    public float RestLength { get; set; }
    public float Tolerance { get; set; } = 0.001f;
    /// <summary>
    /// The names here are stage keys that match QualityFrame.Stages.
    /// </summary>
    public List<string> Stages { get; set; } = new();
}

public sealed class QualityCapsule
{
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public float Radius { get; set; }
    public string Surface { get; set; } = "";
}

public sealed class QualityAllowedContact
{
    public string Joint { get; set; } = "";
    public float Radius { get; set; }
}

public sealed class QualityCollisionRule
{
    public string Id { get; set; } = "";
    public QualityCapsule A { get; set; } = new();
    public QualityCapsule B { get; set; } = new();
    public bool ExactPrimitives { get; set; }
    public bool SurfaceOnly { get; set; }
    public bool CrossingsOnly { get; set; }
    public float Tolerance { get; set; } = 0.001f;
    /// <summary>
    /// These are phase names to match against QualityFrame.Phase. When any rule lists them,
    /// FromSampledClip notes that the authored sampler has no phase data.
    /// </summary>
    public List<string> AllowedPhases { get; set; } = new();
    public List<QualityAllowedContact> AllowedContacts { get; set; } = new();
    public List<string> Stages { get; set; } = new();
}

public sealed class QualityBendRule
{
    public string Start { get; set; } = "";
    public string Pivot { get; set; } = "";
    public string End { get; set; } = "";
    public string Reference { get; set; } = "";
    public float StraightTolerance { get; set; } = 0.02f;
}

public sealed class QualityRotationRule
{
    public string Joint { get; set; } = "";
    /// <summary>
    /// The default {0,0,0,1} is the identity quaternion in X, Y, Z, W order.
    /// </summary>
    public float[] NeutralRotation { get; set; } = { 0, 0, 0, 1 };
    public float MaxAngleDegrees { get; set; } = 180;
    public float MaxSpeedDegreesPerSecond { get; set; } = 900;
    public float MaxAccelerationDegreesPerSecondSquared { get; set; } = 12000;
}

public sealed class QualitySwingTwistRule
{
    public string Joint { get; set; } = "";
    /// <summary>
    /// The default axis is unit X.
    /// </summary>
    public float[] Axis { get; set; } = { 1, 0, 0 };
    public float[] NeutralRotation { get; set; } = { 0, 0, 0, 1 };
    public float MaxSwingDegrees { get; set; } = 180;
    /// <summary>
    /// The twist limits default to the full range from -180 to 180 degrees.
    /// </summary>
    public float MinTwistDegrees { get; set; } = -180;
    public float MaxTwistDegrees { get; set; } = 180;
}

public sealed class QualityContactRule
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "grip";
    public string Units { get; set; } = "rig";
    public float Tolerance { get; set; } = 0.001f;
    public List<string> Phases { get; set; } = new();
    public List<string> Stages { get; set; } = new();
}

public sealed class QualityBalanceRule
{
    public string LeftStart { get; set; } = "";
    public string LeftEnd { get; set; } = "";
    public string RightStart { get; set; } = "";
    public string RightEnd { get; set; } = "";
    public float Tolerance { get; set; } = 0.01f;
    /// <summary>
    /// A balance rule compares the left and right segments. Having any balance rule at all, even
    /// one without phases, adds the phase-unavailable coverage note in FromSampledClip.
    /// </summary>
    public List<string> Phases { get; set; } = new();
}

public sealed class PoseQualityReport
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Passed depends on Issues alone, so findings never fail a report.
    /// </summary>
    public bool Passed => Issues.Count == 0;
    public string EvaluatorBuild { get; } = QualityVocabulary.EvaluatorBuild;
    /// <summary>
    /// ModuleVersionId is the module's GUID and is regenerated on each compilation. This ties the
    /// report to the exact evaluator binary, alongside the EvaluatorBuild string.
    /// </summary>
    public string EvaluatorModuleId { get; } = typeof(PoseQualityEvaluator).Module.ModuleVersionId.ToString();
    public string PhysicalGate { get; set; } = "unknown";
    public string ProfileId { get; set; } = "";
    public string SourceRevision { get; set; } = "";
    public string PreparedHash { get; set; } = "";
    public int FrameCount { get; set; }
    /// <summary>
    /// A null score means the value was not computed, as distinct from zero.
    /// </summary>
    public Dictionary<string, double?> AdvisoryScores { get; set; } = new();
    /// <summary>
    /// This is fixed text that states balance results measure only bilateral reach, not center of
    /// mass.
    /// </summary>
    public string BalanceMeaning { get; } = "bilateral_reach_only_not_center_of_mass";
    public List<string> CoverageNotes { get; set; } = new();
    public List<string> ScopeLimits { get; set; } = new();
    public List<QualityFinding> Findings { get; set; } = new();
    public List<QualityIssue> Issues { get; set; } = new();
}

public sealed class QualityFinding
{
    public string Code { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Severity { get; set; } = "warning";
    public string Category { get; set; } = "stability";
    public string Confidence { get; set; } = "measured";
    /// <summary>
    /// Intervals and SampleCount have no initializer, so they start at 0. QualityIssue.SampleCount,
    /// by contrast, starts at 1.
    /// </summary>
    public int Intervals { get; set; }
    public int SampleCount { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double WorstSeconds { get; set; }
    public string FirstStage { get; set; } = "";
    public List<string> Stages { get; set; } = new();
    public string WorstStage { get; set; } = "";
    /// <summary>
    /// WorstValue is read against Threshold using the Comparison rule, which defaults to
    /// "greater_than".
    /// </summary>
    public double WorstValue { get; set; }
    public double Threshold { get; set; }
    public string Comparison { get; set; } = "greater_than";
    public string Units { get; set; } = "rig";
    public float[]? SurfacePoint { get; set; }
    public float? SurfaceSpan { get; set; }
    public bool? SurfaceMeasured { get; set; }
    public float? CapsuleClearance { get; set; }
    public string? NearestJoint { get; set; }
    public double? NearestJointDistance { get; set; }
}

public sealed class QualityIssue
{
    public string Code { get; set; } = "";
    public string Severity { get; set; } = "warning";
    public string Category { get; set; } = "stability";
    public string Subject { get; set; } = "";
    public string Stage { get; set; } = "";
    public string FirstStage { get; set; } = "";
    public float[]? SurfacePoint { get; set; }
    public float? SurfaceSpan { get; set; }
    public bool? SurfaceMeasured { get; set; }
    public float? CapsuleClearance { get; set; }
    public string? NearestJoint { get; set; }
    public double? NearestJointDistance { get; set; }
    public string Confidence { get; set; } = "measured";
    /// <summary>
    /// FirstSample and LastSample are frame indices kept internal, so they are not part of the
    /// public surface that StartSeconds and EndSeconds expose.
    /// </summary>
    internal int FirstSample { get; set; }
    internal int LastSample { get; set; }
    public int SampleCount { get; set; } = 1;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double WorstSeconds { get; set; }
    public double Value { get; set; }
    public double Threshold { get; set; }
    public string Comparison { get; set; } = "greater_than";
    public string Units { get; set; } = "rig";
}
