/*
 * Immutable pose records: BonePoseSnapshot holds one bone's local and world transform along with
 * its parent name, and EnginePoseFrame pairs an ordered bone list with per-bone asset bindings.
 */
using ElvoLin.Core.Models;
using Quaternion = ElvoLin.Core.Math.Quaternion;
using Vec3 = ElvoLin.Core.Math.Vec3;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Shared pose contracts used by the Viewer, samplers, and export pipelines.
/// </summary>
public sealed class BonePoseSnapshot
{
    public string Name { get; }
    public string? Parent { get; }
    public Vec3 LocalPosition { get; }
    public Quaternion LocalRotation { get; }
    public Vec3 WorldPosition { get; }
    public Quaternion WorldRotation { get; }

    public BonePoseSnapshot(
        string name,
        string? parent,
        Vec3 localPosition,
        Quaternion localRotation,
        Vec3 worldPosition,
        Quaternion worldRotation)
    {
        Name = name;
        Parent = parent;
        LocalPosition = localPosition;
        LocalRotation = localRotation;
        WorldPosition = worldPosition;
        WorldRotation = worldRotation;
    }
}

public sealed class EnginePoseFrame
{
    public IReadOnlyList<BonePoseSnapshot> Bones { get; }
    public IReadOnlyDictionary<string, BoneAssetBinding> BoneAssets { get; }

    /// <summary>
    /// The first bone in list order whose Parent is null; an empty-string parent does not count, an
    /// empty list gives null, and the lookup runs again on each access.
    /// </summary>
    public BonePoseSnapshot? Root => Bones.FirstOrDefault(b => b.Parent == null);

    public EnginePoseFrame(
        IReadOnlyList<BonePoseSnapshot> bones,
        IReadOnlyDictionary<string, BoneAssetBinding> boneAssets)
    {
        Bones = bones;
        BoneAssets = boneAssets;
    }
}
