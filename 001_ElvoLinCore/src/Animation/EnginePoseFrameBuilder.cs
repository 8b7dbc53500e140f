/*
 * Builds render frames by pairing a skeleton's current world pose with a map from bones to asset
 * bindings. Every path starts from the project's own bindings and then overlays stance bindings by
 * bone name. The playback-state overloads only choose which stance names to use, and the layered
 * form adds a second overlay that is filtered per bone. Each binding is copied, so the returned
 * maps never share binding objects with the project.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Animation;

public static class EnginePoseFrameBuilder
{
    public static EnginePoseFrame Build(Skeleton skeleton, ElvoLinProject project, string? stanceName = null)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        ArgumentNullException.ThrowIfNull(project);

        // The pose is read from the skeleton as it stands; nothing here advances or changes it.
        var bones = skeleton.GetWorldPose();
        var boneAssets = ResolveBoneAssets(project, stanceName);

        return new EnginePoseFrame(bones, boneAssets);
    }

    /// <summary>Builds a render frame from the target stance evaluated for the current playback state.</summary>
    public static EnginePoseFrame Build(Skeleton skeleton, ElvoLinProject project, ResolvedPlaybackState playbackState)
    {
        ArgumentNullException.ThrowIfNull(playbackState);
        // Uses the state's ActiveTargetStance, so the result matches the string overload called
        // with that name.
        return Build(skeleton, project, playbackState.ActiveTargetStance);
    }

    /// <summary>
    /// Builds a render frame for a single-stance skeleton but exposes layered bone ownership.
    /// Project bindings remain the base; target-stance bindings overlay them in playback order.
    /// </summary>
    public static EnginePoseFrame Build(Skeleton skeleton, ElvoLinProject project, LayeredPlaybackState playbackState)
    {
        ArgumentNullException.ThrowIfNull(skeleton);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(playbackState);

        var bones = skeleton.GetWorldPose();
        var boneAssets = ResolveBoneAssets(project, playbackState);
        return new EnginePoseFrame(bones, boneAssets);
    }

    public static IReadOnlyDictionary<string, BoneAssetBinding> ResolveBoneAssets(
        ElvoLinProject project, string? stanceName = null)
    {
        ArgumentNullException.ThrowIfNull(project);

        var merged = new Dictionary<string, BoneAssetBinding>(StringComparer.Ordinal);
        // Keys compare ordinally, so bone names that differ only in case stay separate entries.
        foreach (var (boneName, binding) in project.BoneAssets)
        {
            merged[boneName] = Clone(binding);
        }

        // A blank or unresolvable stance name leaves only the project bindings; a resolved stance
        // replaces the binding for each bone it lists and adds any new ones.
        if (!string.IsNullOrWhiteSpace(stanceName)
            && Validation.ProjectNameResolver.TryResolveStanceName(project, stanceName, out var resolvedStance)
            && project.Stances.TryGetValue(resolvedStance!, out var stance))
        {
            foreach (var (boneName, binding) in stance.BoneAssets)
            {
                merged[boneName] = Clone(binding);
            }
        }

        return merged;
    }

    public static IReadOnlyDictionary<string, BoneAssetBinding> ResolveBoneAssets(
        ElvoLinProject project, ResolvedPlaybackState playbackState)
    {
        ArgumentNullException.ThrowIfNull(playbackState);
        return ResolveBoneAssets(project, playbackState.ActiveTargetStance);
    }

    public static IReadOnlyDictionary<string, BoneAssetBinding> ResolveBoneAssets(
        ElvoLinProject project, LayeredPlaybackState playbackState)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(playbackState);

        var merged = new Dictionary<string, BoneAssetBinding>(StringComparer.Ordinal);
        foreach (var (boneName, binding) in project.BoneAssets)
            merged[boneName] = Clone(binding);

        // The base channel's stance overrides every bone it binds, exactly as in the single-stance
        // overload.
        if (!string.IsNullOrWhiteSpace(playbackState.BaseState.ActiveTargetStance)
            && Validation.ProjectNameResolver.TryResolveStanceName(
                project, playbackState.BaseState.ActiveTargetStance, out var baseStance)
            && project.Stances.TryGetValue(baseStance!, out var baseStanceData))
        {
            _ = baseStanceData.BoneAssets;
            foreach (var (boneName, binding) in baseStanceData.BoneAssets)
                merged[boneName] = Clone(binding);
        }

        // Overlay-stance bindings apply only to bones whose dominant channel is the overlay.
        if (!string.IsNullOrWhiteSpace(playbackState.OverlayState.ActiveTargetStance)
            && Validation.ProjectNameResolver.TryResolveStanceName(
                project, playbackState.OverlayState.ActiveTargetStance, out var overlayStance)
            && project.Stances.TryGetValue(overlayStance!, out var overlay))
        {
            foreach (var (boneName, binding) in overlay.BoneAssets)
            {
                // An overlay binding wins only where the bone's dominant channel is exactly
                // "overlay" (ordinal); bones missing from that map keep their base or project
                // binding, even when the overlay stance binds them.
                if (playbackState.DominantChannelByBone.TryGetValue(boneName, out var owner)
                    && owner.Equals("overlay", StringComparison.Ordinal))
                    merged[boneName] = Clone(binding);
            }
        }

        return merged;
    }

    /// <summary>
    /// Copies AssetId, AssetPath and AssetType into a fresh instance.
    /// </summary>
    private static BoneAssetBinding Clone(BoneAssetBinding source) => new BoneAssetBinding
    {
        AssetId = source.AssetId,
        AssetPath = source.AssetPath,
        AssetType = source.AssetType
    };
}
