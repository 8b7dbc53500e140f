/*
 * Holds settings that group bone segment scales, support contacts and hand targets with a
 * reference stance name, an up vector defaulting to +Y, and ground clearance preserved by default.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

public sealed class SkeletonProportionOptions
{
    public string? ReferenceStance { get; set; }
    public List<BoneSegmentScale> Segments { get; set; } = new();
    public float[] Up { get; set; } = { 0, 1, 0 };
    public List<RigSupportContact> Contacts { get; set; } = new();
    public List<SkeletonHandTarget> HandTargets { get; set; } = new();
    public bool PreserveGroundClearance { get; set; } = true;
}
