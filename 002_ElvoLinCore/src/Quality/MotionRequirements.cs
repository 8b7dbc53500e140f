using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElvoLin.Core.Quality;

/// <summary>Applicability envelope for one authored motion requirement: which action families, actions and loadouts it constrains. Missing lists are unknown coverage, not an implicit match.</summary>
public sealed class MotionApplicability
{
    /// <summary>Action families this requirement covers, such as named_motion.</summary>
    public List<string> Families { get; set; } = [];
    /// <summary>Specific actions this requirement covers.</summary>
    public List<string> Actions { get; set; } = [];
    /// <summary>Equipment loadouts this requirement covers.</summary>
    public List<string> Loadouts { get; set; } = [];
    /// <summary>Logical motion phases covered by the requirement.</summary>
    public List<string> Phases { get; set; } = [];
    /// <summary>Motion stages covered by the requirement.</summary>
    public List<string> Stages { get; set; } = [];
    /// <summary>Explicit negative scenario identifiers the requirement does not evaluate.</summary>
    public List<string> ExcludedScenarios { get; set; } = [];
}

/// <summary>Typed check descriptor evaluated by the bounded motion evaluator. The first slice implements band checks and reports every other kind as not evaluated rather than faking a measurement.</summary>
public sealed class MotionRequirementCheck
{
    /// <summary>Check kind.</summary>
    public string Kind { get; set; } = "band";
    /// <summary>Measured value whose samples are evaluated.</summary>
    public MotionValue Value { get; set; } = new();
    /// <summary>Optional second value for relational checks.</summary>
    public MotionValue Other { get; set; } = new();
    /// <summary>Relational operator for relational checks.</summary>
    public string Operator { get; set; } = "<=";
    /// <summary>Inclusive lower comparison bound.</summary>
    public double? Min { get; set; }
    /// <summary>Inclusive upper comparison bound.</summary>
    public double? Max { get; set; }
    /// <summary>Measurement tolerance used at comparison boundaries.</summary>
    public double Tolerance { get; set; } = 0.001;
    /// <summary>Trend direction for increasing, nonincreasing, decreasing and nondecreasing checks.</summary>
    public string Trend { get; set; } = "increasing";
    /// <summary>Expected signed offset for offset and angular phase-offset checks.</summary>
    public double Offset { get; set; }
    /// <summary>Expected phase separation in session seconds for angular phase-offset checks.</summary>
    public double PhaseOffset { get; set; }
    /// <summary>Joint pairs whose symmetry is compared.</summary>
    public List<MotionJointPair> Pairs { get; set; } = [];
    /// <summary>Whether separately measured orientation differences gate the result (symmetry and angular phase-offset checks).</summary>
    public bool CheckOrientation { get; set; }
    /// <summary>Maximum orientation difference, in degrees, accepted when orientation gating is enabled.</summary>
    public double RotationToleranceDegrees { get; set; } = 5;
    /// <summary>Required event labels; event checks are not evaluated until real events are extracted.</summary>
    public List<string> Events { get; set; } = [];
}

/// <summary>One symmetric left/right joint pair for a symmetry requirement check.</summary>
public sealed class MotionJointPair
{
    /// <summary>Left-side joint name.</summary>
    public string Left { get; set; } = "";
    /// <summary>Right-side joint name.</summary>
    public string Right { get; set; } = "";
}

/// <summary>One typed value descriptor naming which stream a check reads, without evaluating anything itself.</summary>
public sealed class MotionValue
{
    /// <summary>Value kind: scalar, joint, distance, rotation, signed_distance, or symmetry_error.</summary>
    public string Kind { get; set; } = "scalar";
    /// <summary>Primary joint name for joint, distance, rotation and signed_distance values.</summary>
    public string Joint { get; set; } = "";
    /// <summary>Second joint name for distance and rotation values.</summary>
    public string OtherJoint { get; set; } = "";
    /// <summary>Logical pivot anchor name for rotation, signed_distance and symmetry_error values.</summary>
    public string Pivot { get; set; } = "";
    /// <summary>Joint angle channel to read, such as flexion or abduction, for joint values.</summary>
    public string Channel { get; set; } = "";
    /// <summary>Ordered logical contact identifiers for contact_edge, in_contact and out_of_contact values.</summary>
    public List<string> ContactIds { get; set; } = [];
    /// <summary>Local pivot axis used by rotation, signed_distance and symmetry_error values.</summary>
    public float[] Axis { get; set; } = [0f, 1f, 0f];
    /// <summary>Literal value used by scalar checks.</summary>
    public double Constant { get; set; }
}

/// <summary>One bounded motion context for a named authored action.</summary>
public sealed class MotionEvaluationContext
{
    /// <summary>Exact authored action evaluated by this context.</summary>
    public string Action { get; set; } = "";

    /// <summary>Exact compatibility loadout evaluated by this context.</summary>
    public string Loadout { get; set; } = "";

    /// <summary>Action family used by requirement applicability.</summary>
    public string Family { get; set; } = "";

    /// <summary>Negative scenario identifier, or empty for a normal positive context.</summary>
    public string Scenario { get; set; } = "";

    /// <summary>Normalized recipe hash being checked; stale observations are never accepted as current.</summary>
    public string RecipeHash { get; set; } = "";

    /// <summary>Appearance hash captured with the observations.</summary>
    public string AppearanceHash { get; set; } = "";

    /// <summary>Effective equipment hash captured with the observations.</summary>
    public string LoadoutHash { get; set; } = "";

    /// <summary>Exact valid cycle boundary duration. Open-ended exposures leave this unset and attach no motion statistic.</summary>
    public double? CycleDurationSeconds { get; set; }

    /// <summary>One exact valid cycle boundary.</summary>
    public double CycleStartSeconds { get; set; }

    /// <summary>Whether all required semantic action events are present in the ordered observations.</summary>
    public bool EventsComplete { get; set; }

    /// <summary>Ordered observations from one native action execution.</summary>
    public List<MotionObservation> Observations { get; set; } = [];
}

/// <summary>One bounded native-sample observation with only the scalar streams a check needs.</summary>
public sealed class MotionObservation
{
    /// <summary>Exact action-local seconds from the bounded execution sample.</summary>
    public double Seconds { get; set; }

    /// <summary>Action stage observed at this sample.</summary>
    public string Stage { get; set; } = "";

    /// <summary>Finite scalar values keyed by measurement name. Absent and nonfinite values make dependent checks not evaluated.</summary>
    public Dictionary<string, double> Scalars { get; set; } = [];

    /// <summary>Action events explicitly observed at this sample.</summary>
    public List<string> Events { get; set; } = [];
}

/// <summary>Typed result for one authored motion requirement. EvaluatorBuild and RecipeHash anchor this result to the code and recipe that produced it.</summary>
public sealed class MotionRequirementReport
{
    /// <summary>Report schema version for serialized motion requirement results.</summary>
    public int SchemaVersion { get; } = 1;
    /// <summary>Evaluator version that produced this result; part of the cache key.</summary>
    public string EvaluatorVersion { get; } = "motion-requirements/1";
    /// <summary>Product build that produced this result; changes invalidate cached motion results.</summary>
    public string EvaluatorBuild { get; } = QualityVocabulary.EvaluatorBuild;
    /// <summary>Current executable version identity. Native and headless callers both use this evaluator type, so a runner rebuild cannot reuse a result from changed code.</summary>
    public string EvaluatorModuleId { get; } = typeof(MotionRequirementEvaluator).Module.ModuleVersionId.ToString();
    /// <summary>Identifier of the requirement set this result was produced under.</summary>
    public string RequirementSetId { get; set; } = "";
    /// <summary>Revision of the requirement set this result was produced under.</summary>
    public string RequirementSetRevision { get; set; } = "";
    /// <summary>SHA-256 of the authored requirement content that produced this result.</summary>
    public string RequirementSetSha256 { get; set; } = "";
    /// <summary>SHA-256 of the separate context beside the motion requirement manifest that produced this result.</summary>
    public string ContextSha256 { get; set; } = "";
    /// <summary>Source revision of the recipe parameters the result was evaluated against.</summary>
    public string SourceRevision { get; set; } = "";
    /// <summary>Normalized recipe hash this result was evaluated against.</summary>
    public string PreparedHash { get; set; } = "";
    /// <summary>Evaluation status.</summary>
    public string Status { get; set; } = "unknown";
    /// <summary>Physical gate status; motion requirements never decide physical closure.</summary>
    public string PhysicalGate { get; set; } = "unknown";
    /// <summary>Coverage notes reporting why dependent statistics were not evaluated, by unit.</summary>
    public List<string> CoverageNotes { get; set; } = [];
    /// <summary>Representation limits that bound what this motion result can imply about gameplay.</summary>
    public List<string> ScopeLimits { get; set; } = [];
    /// <summary>Bounded per-requirement statistics.</summary>
    public List<MotionSignalResult> Results { get; set; } = [];
}

/// <summary>One bounded signal result. Only gate-eligible signals carry a required flag; violation intervals name their start, end, worst moment and observed value.</summary>
public sealed class MotionSignalResult
{
    /// <summary>Requirement identifier this result evaluates.</summary>
    public string RequirementId { get; set; } = "";

    /// <summary>Finished line for the motion requirement card.</summary>
    public string Explanation { get; set; } = "";
    /// <summary>Bundle this statistic belongs to.</summary>
    public string Bundle { get; set; } = "";
    /// <summary>Importance tier carried from the requirement.</summary>
    public string Importance { get; set; } = "";
    /// <summary>Strength level carried from the requirement.</summary>
    public string Strength { get; set; } = "";
    /// <summary>Primary stage this statistic applies to.</summary>
    public string Stage { get; set; } = "";
    /// <summary>Earliest stage this requirement applies to.</summary>
    public string FirstStage { get; set; } = "unknown";
    /// <summary>Measurement units for the recorded value.</summary>
    public string Units { get; set; } = "";

    /// <summary>evaluated, not_evaluated or unknown.</summary>
    public string Status { get; set; } = "unknown";

    /// <summary>Stable machine reason for not_evaluated, stale or unknown results.</summary>
    public string Reason { get; set; } = "";

    /// <summary>Ordered finite samples only. Reasons are typed instead of storing NaN or sentinel values.</summary>
    public List<MotionSignalSample> Samples { get; set; } = [];

    /// <summary>Inclusive times during which the signal exceeds its tolerance.</summary>
    public List<MotionViolationInterval> Violations { get; set; } = [];

    /// <summary>Coverage notes that state every absent sample or stream.</summary>
    public List<string> CoverageNotes { get; set; } = [];

    /// <summary>Whether this result is gate-eligible.</summary>
    public bool Gate { get; set; }

    /// <summary>Gate-eligible results carry this value. Diagnostics leave it null rather than inventing a pass.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public int? Flag { get; set; }

    /// <summary>Worst value by severity; absent when no finite measurement exists.</summary>
    public double? WorstValue { get; set; }

    /// <summary>Session seconds at the worst value.</summary>
    public double? WorstSeconds { get; set; }
}

/// <summary>One native finite motion sample. Absence of measurement is represented by the containing status and violation sets, not by a sentinel here.</summary>
public sealed record MotionSignalSample(
    double Seconds,
    double? Value,
    double? Other,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    int? Flag,
    string Reason);

/// <summary>One inclusive violation interval.</summary>
public sealed record MotionViolationInterval(double StartSeconds, double EndSeconds, double WorstSeconds, double Value);
