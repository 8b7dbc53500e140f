using System.Text.Json.Serialization;
using ElvoLin.Core.Math;
using ElvoLin.Core.Motion;

namespace ElvoLin.Core.Models;

/// <summary>
/// Editable ElvoLin project: the rig, its stances, the clips that sequence them, bone masks and
/// bone assets. Stored as camelCase JSON by <c>ElvoLinJson</c>.
/// </summary>
public sealed class ElvoLinProject
{
    public int FormatVersion { get; set; }
    public List<BoneDefinition> Bones { get; set; } = [];
    public Dictionary<string, StanceData> Stances { get; set; } = [];
    public Dictionary<string, ClipData> Clips { get; set; } = [];
    public Dictionary<string, BoneMaskData> BoneMasks { get; set; } = [];
    public Dictionary<string, BoneAssetBinding> BoneAssets { get; set; } = [];
    public MotionProfile? MotionProfile { get; set; }
}

public sealed class BoneDefinition
{
    public string Name { get; set; } = "";
    /// <summary>Null or empty marks a root.</summary>
    public string? Parent { get; set; }
    /// <summary>Rest offset from the parent, x y z.</summary>
    public float[] Offset { get; set; } = [0f, 0f, 0f];
    public float? Length { get; set; }
    public int RenderOrder { get; set; }
    public float[]? RestRotationDegrees { get; set; }
}

/// <summary>
/// One pose: per-bone 3D rotations (and optional translations) and optional 2D angles.
/// </summary>
public sealed class StanceData
{
    public Dictionary<string, BoneRotation3D> D3 { get; set; } = [];
    public Dictionary<string, float>? D2 { get; set; } = [];
    public Dictionary<string, BoneAssetBinding>? BoneAssets { get; set; } = [];
}

/// <summary>
/// Euler rotation in degrees (X, then Y, then Z about the rotating axes) and an optional
/// translation.
/// </summary>
public sealed class BoneRotation3D
{
    public float Rx { get; set; }
    public float Ry { get; set; }
    public float Rz { get; set; }
    public float? Px { get; set; }
    public float? Py { get; set; }
    public float? Pz { get; set; }

    [JsonIgnore]
    public bool HasPosition => Px.HasValue || Py.HasValue || Pz.HasValue;

    /// <summary>The translation with missing axes as 0, or null when none is set.</summary>
    public Vec3? ToPosition() => HasPosition ? new Vec3(Px ?? 0f, Py ?? 0f, Pz ?? 0f) : null;

    public Quaternion ToQuaternion() => Quaternion.FromEulerDegrees(Rx, Ry, Rz);
}

/// <summary>Named sequence of stances; each phase eases into its stance over its fraction of the clip.</summary>
public sealed class ClipData
{
    public List<PhaseData> Phases { get; set; } = [];
    public float TotalDur { get; set; }
    public bool Loop { get; set; }
    public Dictionary<string, float>? Events { get; set; } = [];
    public AttackPhaseMetadata? AttackPhases { get; set; }
}

public sealed class PhaseData
{
    public string Stance { get; set; } = "";
    public float Fraction { get; set; }
    public string Ease { get; set; } = "linear";
}

public sealed class AttackPhaseMetadata
{
    public float WindupFraction { get; set; }
    public float StrikeFraction { get; set; }
    public float RecoveryFraction { get; set; }
    public float HitFraction { get; set; }
}

public sealed class BoneMaskData
{
    public Dictionary<string, float> Weights { get; set; } = [];
}

public sealed class BoneAssetBinding
{
    public string AssetId { get; set; } = "";
    public string AssetPath { get; set; } = "";
    public string AssetType { get; set; } = "";
}
