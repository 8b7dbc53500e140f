namespace ElvoLin.Core.Models;

/// <summary>
/// One finding about a project: a stable code, a JSON path, a message, a severity
/// ("error", "warning" or "info") and a suggested fix.
/// </summary>
public sealed class ProjectValidationIssue
{
    public string Code { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Message { get; set; } = "";
    public string Path { get; set; } = "";
    public string SuggestedFix { get; set; } = "";
}

/// <summary>A project after import normalization, with what was found and repaired on the way.</summary>
public sealed class ImportAnalysisResult
{
    public ElvoLinProject NormalizedProject { get; set; } = new();
    public string TemplateId { get; set; } = "";
    public List<ProjectValidationIssue> Issues { get; set; } = [];
    public List<string> AutoRepairs { get; set; } = [];
}

/// <summary>An analyzed incoming project with one merge preview per import mode.</summary>
public sealed class ImportReviewResult
{
    public ElvoLinProject NormalizedProject { get; set; } = new();
    public string TemplateId { get; set; } = "";
    public List<ProjectValidationIssue> Issues { get; set; } = [];
    public List<string> AutoRepairs { get; set; } = [];
    public string RigStatus { get; set; } = "";
    public bool CanIgnoreImportedRig { get; set; }
    public bool RequiresRigConfirmation { get; set; }
    public ImportMergePreviewResult ReplacePreview { get; set; } = new();
    public ImportMergePreviewResult MergeKeepCurrentRigPreview { get; set; } = new();
    public ImportMergePreviewResult MergeUseImportedRigPreview { get; set; } = new();
    public ImportMergePreviewResult InsertNonExistingPreview { get; set; } = new();
    public ImportMergePreviewResult UpdateExistingPreview { get; set; } = new();
}

/// <summary>What one import mode would add, overwrite and remove, and whether it may be applied.</summary>
public sealed class ImportMergePreviewResult
{
    public string Mode { get; set; } = "";
    public string RigStatus { get; set; } = "";
    public bool UsesImportedRig { get; set; }
    public bool CanIgnoreImportedRig { get; set; }
    public bool RequiresRigConfirmation { get; set; }
    public bool CanApply { get; set; }
    public int AddedStanceCount { get; set; }
    public int OverwrittenStanceCount { get; set; }
    public int RemovedStanceCount { get; set; }
    public int AddedClipCount { get; set; }
    public int OverwrittenClipCount { get; set; }
    public int RemovedClipCount { get; set; }
    public int AddedBoneAssetCount { get; set; }
    public int OverwrittenBoneAssetCount { get; set; }
    public int RemovedBoneAssetCount { get; set; }
    public int AddedBoneMaskCount { get; set; }
    public int OverwrittenBoneMaskCount { get; set; }
    public int RemovedBoneMaskCount { get; set; }
    public List<string> AddedStanceNames { get; set; } = [];
    public List<string> OverwrittenStanceNames { get; set; } = [];
    public List<string> RemovedStanceNames { get; set; } = [];
    public List<string> AddedClipNames { get; set; } = [];
    public List<string> OverwrittenClipNames { get; set; } = [];
    public List<string> RemovedClipNames { get; set; } = [];
    public List<string> AddedBoneAssetNames { get; set; } = [];
    public List<string> OverwrittenBoneAssetNames { get; set; } = [];
    public List<string> RemovedBoneAssetNames { get; set; } = [];
    public List<string> AddedBoneMaskNames { get; set; } = [];
    public List<string> OverwrittenBoneMaskNames { get; set; } = [];
    public List<string> RemovedBoneMaskNames { get; set; } = [];
    public List<ProjectValidationIssue> BlockingIssues { get; set; } = [];
    public List<ProjectValidationIssue> Warnings { get; set; } = [];
    public List<ProjectValidationIssue> Suggestions { get; set; } = [];
}

/// <summary>The import mode the user picked (replace, merge, insert, update ...).</summary>
public sealed class ImportMergeDecision
{
    public string Mode { get; set; } = "";
}

public sealed class ImportApplyResult
{
    public string AppliedMode { get; set; } = "";
    public ImportMergePreviewResult AppliedPreview { get; set; } = new();
    public ElvoLinProject Project { get; set; } = new();
}

/// <summary>
/// Error budgets and stance cap for reducing sampled clips to keyframe stances. The budgets
/// default to the loop-seam tolerances of <see cref="AnimationConventions"/>.
/// </summary>
public sealed class ClipReductionSettings
{
    public float MaxPositionErrorM { get; set; } = AnimationConventions.LoopSeamOriginToleranceM;
    public float MaxRotationErrorDeg { get; set; } = AnimationConventions.LoopSeamRotationToleranceDeg;
    public int MaxStancesPerClip { get; set; } = 32;
}

/// <summary>What an agent prompt is about: the project, the scope and selection, and the target engine.</summary>
public sealed class AgentPromptRequest
{
    public ElvoLinProject? Project { get; set; }
    public string Scope { get; set; } = "";
    public string? SelectionName { get; set; }
    public string TargetEngine { get; set; } = "";
}

public sealed class AgentPromptBundle
{
    public string Scope { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string IncludedJson { get; set; } = "";
    public List<string> DynamicRules { get; set; } = [];
    public List<ProjectValidationIssue> RelevantIssues { get; set; } = [];
}
