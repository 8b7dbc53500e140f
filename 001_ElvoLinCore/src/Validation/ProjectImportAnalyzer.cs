/*
 * Builds an import result from a JSON round-trip copy, so the normalizers mutate the copy rather
 * than the caller's object. It fills null collections, runs the normalizers in a fixed order, and
 * runs the validators after them. The template id is inferred once, after bone normalization, and
 * that same id is passed to stance normalization, orientation migration and hierarchy validation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Normalizes legacy ElvoLin project JSON before the runtime loads it.
/// The goal is to auto-fill missing defaults and surface clear diagnostics instead
/// of letting avoidable rig-shape problems leak into runtime IK/rotation code.
/// </summary>
public static class ProjectImportAnalyzer
{
    /// <summary>
    /// Named float literals let NaN and infinity values survive the round trip; with default
    /// options, serializing them throws.
    /// </summary>
    private static readonly JsonSerializerOptions CloneJsonOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static ImportAnalysisResult Analyze(ElvoLinProject project)
    {
        // A null project becomes an empty one, which ends in the empty_project error below rather
        // than an exception.
        var normalized = Clone(project ?? new ElvoLinProject());
        var issues = new List<ProjectValidationIssue>();
        var autoRepairs = new List<string>();

        // Later steps iterate these collections directly, so they must be non-null before any
        // normalizer runs.
        normalized.Stances ??= new Dictionary<string, StanceData>();
        normalized.Clips ??= new Dictionary<string, ClipData>();
        normalized.Bones ??= new List<BoneDefinition>();
        normalized.BoneAssets ??= new Dictionary<string, BoneAssetBinding>();
        normalized.BoneMasks ??= new Dictionary<string, BoneMaskData>();

        // Bones are normalized first so that template inference and every later step see the
        // repaired rig.
        BoneDefinitionNormalizer.Normalize(normalized, issues, autoRepairs);

        var templateId = RigTemplateDetector.InferTemplateId(normalized.Bones);
        StanceNormalizer.Normalize(normalized, templateId, issues, autoRepairs);
        OrientationCanonicalizer.CanonicalizeModelRelativeSides(normalized, templateId, issues, autoRepairs);
        ClipNormalizer.Normalize(normalized, issues, autoRepairs);
        BoneMaskNormalizer.Normalize(normalized, issues, autoRepairs);
        ProjectNameCanonicalizer.Canonicalize(normalized, issues, autoRepairs);

        RigHierarchyValidator.Validate(normalized.Bones, templateId, issues);
        ClipEventValidator.Validate(normalized, issues, autoRepairs);

        // Checked after all normalization, on the repaired collections rather than the input.
        if (normalized.Stances.Count == 0 && normalized.Clips.Count == 0)
        {
            issues.Add(ImportValidationIssueFactory.Error(
                "empty_project",
                "No stances or clips were found in the imported JSON.",
                "$",
                "Provide at least one stance or clip before importing."));
        }

        return new ImportAnalysisResult
        {
            NormalizedProject = normalized,
            TemplateId = templateId,
            Issues = ImportIssueSorter.Sort(issues),
            AutoRepairs = autoRepairs.Distinct(StringComparer.Ordinal).ToList()
        };
    }

    public static bool HasBlockingIssues(ImportAnalysisResult result)
    {
        // Any issue with severity error, in any letter case, blocks the import; warnings do not.
        return result.Issues.Any(issue => issue.Severity.Equals("error", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Detects a built-in rig template from normalized bone data.
    /// </summary>
    public static string InferTemplateId(IReadOnlyCollection<BoneDefinition> bones)
    {
        return RigTemplateDetector.InferTemplateId(bones);
    }

    private static ElvoLinProject Clone(ElvoLinProject project)
    {
        var json = JsonSerializer.Serialize(project, CloneJsonOptions);
        return JsonSerializer.Deserialize<ElvoLinProject>(json, CloneJsonOptions) ?? new ElvoLinProject();
    }
}
