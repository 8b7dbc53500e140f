namespace ElvoLin.Core.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.Models;

/// <summary>
/// Performs a pure hierarchy analysis of rig bone data, identifying structural issues such as
/// missing parents, self-parenting, cycles, and disconnected roots.
/// This is a data-only check that does not require the live animation system or component state.
/// </summary>
public static class RigHierarchyValidator
{
    /// <summary>
    /// Validates the structural integrity of a collection of runtime-ready bone definitions.
    /// </summary>
    /// <param name="bones">The collection of bone definitions to validate.</param>
    /// <param name="templateId">
    /// The intended rig template identifier. Used as a gating condition to enforce
    /// root-count limits (e.g. humanoid-class rigs expect exactly one root).
    /// </param>
    /// <param name="issues">The collection to which discovered structural issues are added.</param>
    public static void Validate(
        IReadOnlyList<BoneDefinition>? bones,
        string? templateId,
        ICollection<ProjectValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);

        if (bones == null || bones.Count == 0)
        {
            return;
        }

        // Later bones overwrite earlier ones whose names differ only in case. Unnamed bones are
        // not indexed, so a parent reference to them counts as missing.
        var indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < bones.Count; i++)
        {
            BoneDefinition bone = bones[i];
            if (!string.IsNullOrWhiteSpace(bone.Name))
            {
                indexByName[bone.Name] = i;
            }
        }

        for (int i = 0; i < bones.Count; i++)
        {
            BoneDefinition bone = bones[i];
            if (string.IsNullOrWhiteSpace(bone.Parent))
            {
                continue;
            }

            // Checked before the missing-parent test, so a self-parented bone gets only this
            // specific error and not a second one.
            if (bone.Name.Equals(bone.Parent, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "self_parent_bone",
                    $"Bone '{bone.Name}' cannot parent itself.",
                    $"$.bones[{i}].parent",
                    "Assign a different parent or make the bone a root."));
                continue;
            }

            if (!indexByName.ContainsKey(bone.Parent))
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "missing_parent_bone",
                    $"Bone '{bone.Name}' references missing parent '{bone.Parent}'.",
                    $"$.bones[{i}].parent",
                    "Update the parent name or add the missing parent bone."));
            }
        }

        // Runs after the per-bone checks. A missing parent only ends a walk there, because it was
        // already reported above.
        DetectCycles(bones, indexByName, issues);

        // This contract-level count check is only meaningful for humanoid-class rigs that use the
        // shared ElvoLin humanoid root convention.
        bool isHumanoidClassRig = templateId == "platform_humanoid" || templateId == "top_down_humanoid";
        if (isHumanoidClassRig)
        {
            // Zero roots, as when every bone sits in a cycle, is also reported under this code.
            // For example, two blank parents give "2 root bones were found".
            var roots = bones
                .Select((bone, index) => new { Bone = bone, Index = index })
                .Where(entry => string.IsNullOrWhiteSpace(entry.Bone.Parent))
                .ToList();

            if (roots.Count != 1)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "multiple_rig_roots",
                    $"The {templateId} rig contract expects one shared root, but {roots.Count} root bones were found.",
                    "$.bones",
                    "Keep a single shared root for the rig hierarchy."));
            }
        }
    }

    private static void DetectCycles(
        IReadOnlyList<BoneDefinition> bones,
        IReadOnlyDictionary<string, int> indexByName,
        ICollection<ProjectValidationIssue> issues)
    {
        // Visit state: absent means unvisited, 1 means on the current parent chain, and 2 means
        // fully walked. Reaching a bone in state 1 means the chain looped back.
        var visitState = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var cycleStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool Visit(string boneName, Stack<string> chain)
        {
            // Names that are not in the index end the walk silently.
            if (!indexByName.TryGetValue(boneName, out int boneIndex))
            {
                return false;
            }

            if (visitState.TryGetValue(boneName, out int state))
            {
                // A finished bone already had its ancestors walked, so nothing new can be found
                // there.
                if (state != 1)
                {
                    return false;
                }

                var cycleNames = chain
                    .TakeWhile(name => !name.Equals(boneName, StringComparison.OrdinalIgnoreCase))
                    .Reverse()
                    .ToList();
                cycleNames.Insert(0, boneName);

                // Each bone where a loop is re-entered is reported at most once.
                if (cycleStarts.Add(boneName))
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "bone_parent_cycle",
                        $"Rig hierarchy contains a parent cycle involving {string.Join(" -> ", cycleNames)} -> {boneName}.",
                        $"$.bones[{boneIndex}].parent",
                        "Break the cycle so every bone resolves from a valid root."));
                }

                return true;
            }

            // Marked before recursing so that a chain leading back here is detected as a cycle.
            visitState[boneName] = 1;
            chain.Push(boneName);
            string? parent = bones[boneIndex].Parent;
            if (!string.IsNullOrWhiteSpace(parent))
            {
                // Each bone has a single parent link, so recursion depth equals the chain length.
                // The return value is not needed here.
                Visit(parent, chain);
            }
            chain.Pop();
            // Marked finished so that walks started from other bones stop here instead of
            // re-walking this chain.
            visitState[boneName] = 2;
            return false;
        }

        foreach (BoneDefinition bone in bones)
        {
            if (string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            // A fresh walk starts from every named bone, so cycles are found even when no root
            // leads to them.
            Visit(bone.Name, new Stack<string>());
        }
    }
}
