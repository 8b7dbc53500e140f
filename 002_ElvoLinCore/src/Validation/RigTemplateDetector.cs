namespace ElvoLin.Core.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.Models;

/// <summary>
/// Pure utility for inferring a <see cref="ElvoLinProject.TemplateId"/> from raw bone data.
/// Provides no live dependencies on ProjectService, Editor state, or Animation systems.
/// </summary>
public static class RigTemplateDetector
{
    /// <summary>
    /// Every marker must be present. Matching ignores case through the name sets built below.
    /// </summary>
    private static readonly string[] PlatformBoneMarkers =
    [
        "hips", "spine", "chest", "neck", "head", "l_thigh", "r_thigh"
    ];

    private static readonly string[] CommonTopDownMarkers =
    [
        "origin", "body", "l_arm", "l_frontarm", "l_hand", "r_arm", "r_frontarm", "r_hand"
    ];

    /// <summary>
    /// Infers rig template from bone names and authored geometry without requiring any ProjectService state.
    /// </summary>
    public static string InferTemplateId(IReadOnlyCollection<BoneDefinition>? bones)
    {
        if (bones == null || bones.Count == 0)
        {
            return "custom";
        }

        // Names are trimmed here. LooksLikePlatformRig does not trim, so " hips" counts here but
        // not there.
        var boneNames = bones
            .Where(bone => !string.IsNullOrWhiteSpace(bone.Name))
            .Select(bone => bone.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // humanoid_3d needs exactly 24 bones plus the toe and grip markers. The forearm tests
        // below use exact, case-sensitive, untrimmed names and parents, unlike the set lookups.
        if (bones.Count == 24 &&
            PlatformBoneMarkers.All(boneNames.Contains) &&
            new[] { "l_toe", "r_toe", "l_grip", "r_grip" }.All(boneNames.Contains))
        {
            // Both forearms must hang under their upper arms with a three-component offset whose Y
            // is negative.
            bool hasHumanoid3D =
                bones.Any(b => b.Name == "l_forearm" && b.Parent == "l_upperarm" &&
                               b.Offset != null && b.Offset.Length == 3 && b.Offset[1] < 0) &&
                bones.Any(b => b.Name == "r_forearm" && b.Parent == "r_upperarm" &&
                               b.Offset != null && b.Offset.Length == 3 && b.Offset[1] < 0);

            if (hasHumanoid3D)
            {
                return "humanoid_3d";
            }
        }

        // Checked before top-down, so a rig carrying both marker sets is platform_humanoid. A
        // 24-bone rig that fails the forearm test also lands here.
        if (PlatformBoneMarkers.All(boneNames.Contains))
        {
            return "platform_humanoid";
        }

        if (LooksLikeTopDownRig(boneNames))
        {
            return "top_down_humanoid";
        }

        return "custom";
    }

    /// <summary>
    /// Determines whether the provided authored bone data contains every platform_humanoid marker bone.
    /// </summary>
    internal static bool LooksLikePlatformRig(IEnumerable<BoneDefinition> bones)
    {
        var boneNames = bones
            .Where(bone => !string.IsNullOrWhiteSpace(bone.Name))
            .Select(bone => bone.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return PlatformBoneMarkers.All(boneNames.Contains);
    }

    /// <summary>
    /// Accepts common top-down rigs while refusing rigs that merely borrow a few generic humanoid names.
    /// </summary>
    public static bool LooksLikeTopDownRig(IEnumerable<string>? boneNames)
    {
        if (boneNames == null)
        {
            return false;
        }

        // A HashSet passed in is used as-is with its own comparer, so a case-sensitive set makes
        // matching case-sensitive.
        var boneNameSet = boneNames as HashSet<string> ?? boneNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!CommonTopDownMarkers.All(boneNameSet.Contains))
        {
            return false;
        }

        // One side's shoulder alone is not enough. The rig needs "shoulders" or both l_shoulder
        // and r_shoulder.
        bool hasExpandedShoulderChain = boneNameSet.Contains("shoulders");
        bool hasSplitShoulders = boneNameSet.Contains("l_shoulder") && boneNameSet.Contains("r_shoulder");
        return hasExpandedShoulderChain || hasSplitShoulders;
    }

    /// <summary>
    /// Distinguishes legacy flat top-down rigs from newer biped-style authored top-down rigs.
    /// </summary>
    public static bool IsLegacyTopDown(IEnumerable<string>? boneNames)
    {
        if (boneNames == null)
        {
            return false;
        }

        var boneNameSet = boneNames as HashSet<string> ?? boneNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!LooksLikeTopDownRig(boneNameSet))
        {
            return false;
        }

        bool hasExpandedShoulderChain = boneNameSet.Contains("shoulders");
        bool hasSplitShoulders = boneNameSet.Contains("l_shoulder") && boneNameSet.Contains("r_shoulder");
        bool hasSplitHands = boneNameSet.Contains("l_grip") && boneNameSet.Contains("r_grip");
        // After the top-down check, lacking split shoulders implies "shoulders" is present. So
        // this reduces to: the rig has "shoulders" or lacks either grip.
        return hasExpandedShoulderChain || !hasSplitShoulders || !hasSplitHands;
    }
}
