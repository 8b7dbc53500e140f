/*
 * Pairs a frame's bone poses with its per-bone asset bindings. Root scans on every access and
 * returns the first parentless bone, or null.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

public sealed class EnginePoseFrame
{
    public IReadOnlyList<BonePoseSnapshot> Bones { get; }
    public IReadOnlyDictionary<string, BoneAssetBinding> BoneAssets { get; }
    public BonePoseSnapshot? Root => Bones.FirstOrDefault(b => b.Parent == null);

    public EnginePoseFrame(
        IReadOnlyList<BonePoseSnapshot> bones,
        IReadOnlyDictionary<string, BoneAssetBinding> boneAssets)
    {
        Bones = bones;
        BoneAssets = boneAssets;
    }
}
