/*
 * Plain settable holders with no logic of their own. The options name a project, contract, glTF
 * source, animation and target clip for one retarget, and a lighter plan item carries just the
 * source path, animation and clip name. The result types pair a project with its report, or a list
 * of reports, and two fingerprint strings.
 */
using ElvoLin.Core.AnimationContracts;
using ElvoLin.Core.Interop.Gltf;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Interop;

/// <summary>Inputs of <see cref="FixedTargetRetargeter.ReplaceMotionOnly"/>: which clip of which project takes motion from which glTF animation.</summary>
public sealed class FixedTargetRetargetOptions
{
    public ElvoLinProject Current { get; set; } = new();
    /// <summary>
    /// Starts null despite its non-nullable type, so unlike the other options it has no usable
    /// default and must be assigned.
    /// </summary>
    public AnimationRigContract Contract { get; set; } = null!;
    public string GltfPath { get; set; } = "";
    /// <summary>An already loaded source; <see cref="GltfPath"/> is then not read.</summary>
    public GltfReader? Reader { get; set; }
    public SkeletonGraph? Graph { get; set; }
    /// <summary>The source animation (case-insensitive); the first when null.</summary>
    public string? AnimationName { get; set; }
    public string ClipName { get; set; } = "";
    /// <summary>
    /// Null is allowed, and this type supplies no default map.
    /// </summary>
    public BoneMapConfig? Map { get; set; }
    public bool AutoGround { get; set; }
    public bool StripRootXZ { get; set; }
    public string? GroundingBoneName { get; set; }
    public float MinRotationDegrees { get; set; } = 0.5f;
    /// <summary>Source-to-target length scale; measured from the rigs when null.</summary>
    public float? TranslationScale { get; set; }
}

public sealed class FixedTargetRetargetPlanItem
{
    public string GltfPath { get; set; } = "";
    public string? AnimationName { get; set; }
    public string ClipName { get; set; } = "";
}

public sealed class FixedTargetRetargetReport
{
    public string ClipName { get; set; } = "";
    public string SourceAnimation { get; set; } = "";
    public float SourceDurationSeconds { get; set; }
    public float TranslationScale { get; set; }
    public float GroundLift { get; set; }
    public List<string> MappedBones { get; set; } = [];
    public List<string> UnmappedTargetBones { get; set; } = [];
    public Dictionary<string, float> StanceSampleTimes { get; set; } = [];
}

/// <summary>
/// The fingerprint strings start empty, and the project and report start as fresh default
/// instances.
/// </summary>
public sealed class FixedTargetRetargetResult
{
    public ElvoLinProject Project { get; set; } = new();
    public FixedTargetRetargetReport Report { get; set; } = new();
    public string InputFingerprint { get; set; } = "";
    public string OutputFingerprint { get; set; } = "";
}

/// <summary>
/// Same shape as the single result, except that one project is paired with a list of reports.
/// </summary>
public sealed class FixedTargetBatchResult
{
    public ElvoLinProject Project { get; set; } = new();
    public List<FixedTargetRetargetReport> Reports { get; set; } = [];
    public string InputFingerprint { get; set; } = "";
    public string OutputFingerprint { get; set; } = "";
}
