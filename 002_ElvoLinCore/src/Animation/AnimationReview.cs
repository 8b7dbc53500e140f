/*
 * Plain data shapes for motion review: an authored recipe that names a project, clip, tunable bone
 * channels, validation scenarios and capture settings, and a run record that holds a baseline and
 * alternative candidates with their reports, rank, attempts and notes. Most properties are mutable
 * and have non-null defaults, so a freshly constructed object is already fully populated.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using ElvoLin.Core.Models;
using ElvoLin.Core.Quality;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Authored motion evaluation recipe. This is the durable description of how
/// a Clip should be graded.
/// </summary>
public sealed class AnimationReviewRecipe
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "";
    /// <summary>
    /// The identity and hash strings default to empty text rather than null.
    /// </summary>
    public string Revision { get; set; } = "";
    public string RigId { get; set; } = "";
    public string SourceRevision { get; set; } = "";
    public string PreparedHash { get; set; } = "";
    public string AppearanceHash { get; set; } = "";
    public string LoadoutHash { get; set; } = "";
    /// <summary>
    /// Scenario starts as "authored". InitialStance is the only nullable text here.
    /// </summary>
    public string Scenario { get; set; } = "authored";
    public string? InitialStance { get; set; }
    public ElvoLinProject Project { get; set; } = new();
    public string ClipName { get; set; } = "";
    /// <summary>
    /// PhaseDivisions starts at 1.
    /// </summary>
    public int PhaseDivisions { get; set; } = 1;
    public PoseQualityProfile? QualityProfile { get; set; }
    /// <summary>Semantic expectations the review system is allowed to tune against.</summary>
    public MotionRequirementSet Requirements { get; set; } = new() { Id = "undeclared" };
    /// <summary>Facts deliberately outside this recipe's authority.</summary>
    public List<string> ScopeLimits { get; set; } = new();
    public MotionEvaluationContext Context { get; set; } = new();
    /// <summary>
    /// Each parameter bounds one channel of one bone in one stance.
    /// </summary>
    public List<AnimationReviewParameter> Parameters { get; set; } = new();
    public Dictionary<string, string> PhaseNames { get; set; } = new();
    /// <summary>
    /// Defaults are 60 frames per second, 2 cycles, 3 passes and 32 evaluations.
    /// </summary>
    public int Fps { get; set; } = 60;
    public int Cycles { get; set; } = 2;
    public int MaxPasses { get; set; } = 3;
    public int MaxEvaluations { get; set; } = 32;
    /// <summary>
    /// Each scenario carries its own clip, rate and cycle count. Its Context and Requirements are
    /// nullable, unlike the recipe's non-null defaults.
    /// </summary>
    public List<AnimationReviewScenario> ValidationScenarios { get; set; } = new();
    public AnimationReviewCapture Capture { get; set; } = new();
    public MotionTrajectoryClip? Trajectory { get; set; }
}

/// <summary>
/// Channel defaults to "rx", Min and Max to zero, Step to 1, and Preferred to null.
/// </summary>
public sealed class AnimationReviewParameter
{
    public string Stance { get; set; } = "";
    public string Bone { get; set; } = "";
    public string Channel { get; set; } = "rx";
    public float Min { get; set; }
    public float Max { get; set; }
    public float? Preferred { get; set; }
    public float Step { get; set; } = 1f;
}

public sealed class AnimationReviewScenario
{
    public string Id { get; set; } = "";
    public string ClipName { get; set; } = "";
    public int Fps { get; set; } = 60;
    public int Cycles { get; set; } = 2;
    public string? InitialStance { get; set; }
    public MotionEvaluationContext? Context { get; set; }
    public MotionRequirementSet? Requirements { get; set; }
}

/// <summary>
/// The defaults capture three angles (0, 45 and 90), after one warmup cycle and over two recorded
/// cycles, as a GIF 960 pixels wide at 15 frames per second.
/// </summary>
public sealed class AnimationReviewCapture
{
    public string ViewMode { get; set; } = "spatial";
    public bool RequireTopView { get; set; }
    public string Stage { get; set; } = "spoon_studio_review";
    public string AppearancePreset { get; set; } = "default";
    public string ItemSet { get; set; } = "unarmed";
    public float[] Angles { get; set; } = { 0f, 45f, 90f };
    public int WarmupCycles { get; set; } = 1;
    public int RecordedCycles { get; set; } = 2;
    public int GifWidth { get; set; } = 960;
    public int GifFps { get; set; } = 15;
}

/// <summary>
/// Request-private physical and structural diagnosis. It is not a project
/// asset: a stale project save must not be able to overwrite this reality.
/// </summary>
public sealed class AnimationReviewRun
{
    /// <summary>
    /// SchemaVersion, EvidenceKind and GameVerified have no setters. GameVerified also has no
    /// initializer, so it is false on every instance of this sealed class.
    /// </summary>
    public int SchemaVersion { get; } = 1;
    public string RecipeIdentity { get; set; } = "";
    public string Mode { get; set; } = "verify";
    public string EvidenceKind { get; } = "authored_samples";
    public string InputProjectIdentity { get; set; } = "";
    public string InputPreparedHash { get; set; } = "";
    public bool GameVerified { get; }
    public AnimationReviewCandidate Baseline { get; set; } = new();
    public List<AnimationReviewCandidate> Candidates { get; set; } = new();
    /// <summary>
    /// SelectedCandidateId starts as "baseline", while Status and PhysicalGate start as "unknown".
    /// </summary>
    public string SelectedCandidateId { get; set; } = "baseline";
    public string Status { get; set; } = "unknown";
    public string PhysicalGate { get; set; } = "unknown";
    public List<string> ScopeLimits { get; set; } = new();
    public List<AnimationReviewAttempt> Attempts { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public int Evaluations { get; set; }
}

/// <summary>
/// Holds one candidate's project with its normalization repairs, together with its bind, motion,
/// quality, requirement and rank results and a result for each validation scenario.
/// </summary>
public sealed class AnimationReviewCandidate
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "baseline";
    public string ProjectIdentity { get; set; } = "";
    public string NormalizedProjectIdentity { get; set; } = "";
    public ElvoLinProject Project { get; set; } = new();
    public List<string> NormalizationRepairs { get; set; } = new();
    public RigPreflightReport Bind { get; set; } = new();
    public MotionReport Motion { get; set; } = new();
    public PoseQualitySequence Sequence { get; set; } = new();
    public PoseQualityReport Quality { get; set; } = new();
    public MotionRequirementReport Requirements { get; set; } = new();
    public AnimationReviewRank Rank { get; set; } = new();
    public List<AnimationReviewScenarioResult> ValidationScenarios { get; set; } = new();
}

public sealed class AnimationReviewScenarioResult
{
    public string Id { get; set; } = "";
    public MotionReport Motion { get; set; } = new();
    public PoseQualityReport Quality { get; set; } = new();
    public MotionRequirementReport Requirements { get; set; } = new();
}

/// <summary>
/// Four integer counts and two double losses, all zero by default.
/// </summary>
public sealed class AnimationReviewRank
{
    public int PhysicalFailures { get; set; }
    public int UnknownPhysical { get; set; }
    public int MajorFailures { get; set; }
    public int UnknownRequirements { get; set; }
    public double RequirementLoss { get; set; }
    public double MotionLoss { get; set; }
}

/// <summary>
/// A positional record, so two attempts with equal fields compare equal.
/// </summary>
public sealed record AnimationReviewAttempt(
    string Kind, int Pass, string Control, string Outcome, string Reason);
