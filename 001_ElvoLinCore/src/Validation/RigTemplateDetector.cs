/*
 * Classifies a bone list by its name set as "platform_humanoid", "top_down_humanoid" or "custom".
 * Names are compared case-insensitively. The platform markers are tested first, so a rig holding
 * both marker sets counts as platform. The top-down test also requires shoulders in one of two
 * forms, and IsLegacyTopDown narrows top-down rigs further by their shoulder and grip bones.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

public static class RigTemplateDetector
{
    private static readonly string[] PlatformBoneMarkers =
    [
        "hips",
        "spine",
        "chest",
        "neck",
        "head",
        "l_thigh",
        "r_thigh"
    ];

    private static readonly string[] CommonTopDownMarkers =
    [
        "origin",
        "body",
        "l_arm",
        "l_frontarm",
        "l_hand",
        "r_arm",
        "r_frontarm",
        "r_hand"
    ];

    public static string InferTemplateId(IReadOnlyCollection<BoneDefinition>? bones)
    {
        if (bones is null || bones.Count == 0)
        {
            return "custom";
        }

        // Names are trimmed here but not in LooksLikePlatformRig, so " hips" satisfies this check
        // and not that one.
        var names = bones
            .Where(bone => !string.IsNullOrWhiteSpace(bone.Name))
            .Select(bone => bone.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (PlatformBoneMarkers.All(names.Contains))
        {
            return "platform_humanoid";
        }

        if (LooksLikeTopDownRig(names))
        {
            return "top_down_humanoid";
        }

        return "custom";
    }

    internal static bool LooksLikePlatformRig(IEnumerable<BoneDefinition> bones)
    {
        var names = bones
            .Where(bone => !string.IsNullOrWhiteSpace(bone.Name))
            .Select(bone => bone.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return PlatformBoneMarkers.All(names.Contains);
    }

    public static bool LooksLikeTopDownRig(IEnumerable<string>? boneNames)
    {
        if (boneNames is null)
        {
            return false;
        }

        // A HashSet argument is used as is, with its own comparer, so case handling then follows
        // the caller's set.
        var names = boneNames as HashSet<string> ?? boneNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!CommonTopDownMarkers.All(names.Contains))
        {
            return false;
        }

        // Shoulders count either as one "shoulders" bone or as both l_shoulder and r_shoulder.
        var hasSingleShoulders = names.Contains("shoulders");
        var hasMirroredShoulders = names.Contains("l_shoulder") && names.Contains("r_shoulder");
        return hasSingleShoulders || hasMirroredShoulders;
    }

    public static bool IsLegacyTopDown(IEnumerable<string>? boneNames)
    {
        if (boneNames is null)
        {
            return false;
        }

        var names = boneNames as HashSet<string> ?? boneNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!LooksLikeTopDownRig(names))
        {
            return false;
        }

        var hasSingleShoulders = names.Contains("shoulders");
        var hasMirroredShoulders = names.Contains("l_shoulder") && names.Contains("r_shoulder");
        var hasMirroredGrips = names.Contains("l_grip") && names.Contains("r_grip");
        // A top-down rig with l_shoulder, r_shoulder, l_grip and r_grip is not legacy. Dropping
        // r_grip, or adding a "shoulders" bone, makes it legacy.
        return hasSingleShoulders || !hasMirroredShoulders || !hasMirroredGrips;
    }
}
