/*
 * Data types for a rig import. RigImportOptions and ClipMapConfig hold the inputs; RigImportResult
 * carries the produced project and a RigImportReport of mapped, dropped and unmapped joints, clip
 * results and grounding. ClipMapEntry.PresetId is the only logic here. It trims From and removes a
 * case-insensitive "preset:" prefix, so " Preset: walk " becomes "walk" and a blank From gives
 * null.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Interop;

/// <summary>Inputs of <see cref="RigImporter.Import"/>.</summary>
public sealed class RigImportOptions
{
    /// <summary>
    /// Empty by default rather than null.
    /// </summary>
    public string RiggedGltfPath { get; set; } = "";
    /// <summary>Separate animation files, each under its preset id.</summary>
    public List<AnimationSource> Animations { get; set; } = [];
    public BoneMapConfig? Map { get; set; }
    public ClipMapConfig? ClipMap { get; set; }
    public string? Mode { get; set; }
    public int? Fps { get; set; }
    /// <summary>xyz (default) or legacy-zyx.</summary>
    public string? EulerOut { get; set; }
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public bool StripRootXZ { get; set; }
    public bool AutoGround { get; set; }
    /// <summary>
    /// Nullable, with "idle" as the default.
    /// </summary>
    public string? IdleClipName { get; set; } = "idle";
    public string OriginBoneName { get; set; } = "origin";
    public string RestStanceName { get; set; } = "rest";
}

public sealed class AnimationSource
{
    public string Path { get; set; } = "";
    public string Preset { get; set; } = "";
}

/// <summary>The clips to import and how: each project clip name maps to a source animation or an alias.</summary>
public sealed class ClipMapConfig
{
    public int? Fps { get; set; }
    public ClipReductionSettings? Reduction { get; set; }
    /// <summary>
    /// Keys compare case-insensitively, so "Walk" and "walk" name the same clip.
    /// </summary>
    public Dictionary<string, ClipMapEntry> Clips { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class ClipMapEntry
{
    /// <summary>The source animation: a preset id, optionally written "preset:id".</summary>
    public string? From { get; set; }
    /// <summary>Another clip of the map this one copies.</summary>
    public string? Alias { get; set; }
    public bool Optional { get; set; }
    public bool Loop { get; set; }
    public bool HoldEnd { get; set; }
    public bool StripRootXZ { get; set; }
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public float TimeScale { get; set; } = 1f;

    /// <summary><see cref="From"/> without its "preset:" prefix, or null when blank.</summary>
    public string? PresetId => string.IsNullOrWhiteSpace(From)
        ? null
        : From.Trim().StartsWith("preset:", StringComparison.OrdinalIgnoreCase) ? From.Trim()["preset:".Length..].Trim() : From.Trim();
}

/// <summary>
/// Both members start as new instances, not null.
/// </summary>
public sealed class RigImportResult
{
    public ElvoLinProject Project { get; set; } = new();
    public RigImportReport Report { get; set; } = new();
}

public sealed class RigImportReport
{
    public string RiggedModel { get; set; } = "";
    public string Mode { get; set; } = "";
    public string ForwardAxis { get; set; } = "";
    public float Scale { get; set; }
    public int Fps { get; set; }
    public string EulerOut { get; set; } = "";
    public int SourceJointCount { get; set; }
    public int BoneCount { get; set; }
    /// <summary>
    /// A plain flag with no logic here.
    /// </summary>
    public bool StructuralClassifierUsed { get; set; }
    public GroundingReport? Grounding { get; set; }
    public List<string> Warnings { get; set; } = [];
    public List<string> ClassifierNotes { get; set; } = [];
    public List<string> DroppedSourceJoints { get; set; } = [];
    public List<string> UnmappedSourceJoints { get; set; } = [];
    /// <summary>
    /// One entry per target bone.
    /// </summary>
    public List<BoneMapReportEntry> BoneMap { get; set; } = [];
    public List<ClipImportReportEntry> Clips { get; set; } = [];
}

/// <summary>
/// Offset starts as an empty array rather than null.
/// </summary>
public sealed class BoneMapReportEntry
{
    public string Target { get; set; } = "";
    public string? Source { get; set; }
    public string? Parent { get; set; }
    public string Origin { get; set; } = "";
    public float[] Offset { get; set; } = [];
    public bool PositionDriven { get; set; }
}

/// <summary>
/// Per-clip outcome; every member is a plain property with no logic.
/// </summary>
public sealed class ClipImportReportEntry
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string? AliasOf { get; set; }
    public bool Loop { get; set; }
    public float DurationSeconds { get; set; }
    public int SourceFrames { get; set; }
    public int StanceCount { get; set; }
    public float MaxRotationErrorDeg { get; set; }
    public float MaxPositionErrorM { get; set; }
    public bool WithinTolerance { get; set; }
    public bool StripRootXZ { get; set; }
    public bool HoldEnd { get; set; }
    public float TimeScale { get; set; }
    public float LoopSeamRotationDeg { get; set; }
    public float LoopSeamPositionM { get; set; }
}

/// <summary>The idle floor a project's clips are measured against and the lift each clip needed.</summary>
public sealed class GroundingReport
{
    /// <summary>
    /// GroundingReport is nullable on RigImportReport; its Clips list starts empty.
    /// </summary>
    public float IdleFloorY { get; set; }
    public float SuggestedRenderGroundOffset { get; set; }
    public bool AutoGroundApplied { get; set; }
    public List<GroundingReportEntry> Clips { get; set; } = [];
}

/// <summary>
/// Per-clip entry listed under GroundingReport.Clips.
/// </summary>
public sealed class GroundingReportEntry
{
    public string Clip { get; set; } = "";
    public float MinWorldY { get; set; }
    public float LiftApplied { get; set; }
}
