/*
 * Checks the parent links of a bone list and appends errors to the caller's issue collection
 * rather than throwing. A case-insensitive name-to-index map is built first. Each bone's parent is
 * then checked for self-reference and existence, and DetectCycles walks the parent chains.
 * Finally, the two humanoid template ids require exactly one root. Every check runs regardless of
 * earlier errors, and issue paths point at the bone's list index, as in $.bones[3].parent.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

public static class RigHierarchyValidator
{
    public static void Validate(IReadOnlyList<BoneDefinition>? bones, string? templateId, ICollection<ProjectValidationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);

        if (bones is null || bones.Count == 0)
        {
            return;
        }

        // A name used twice maps to its last index, and unnamed bones are left out, so they can
        // never satisfy a parent lookup.
        var indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < bones.Count; index++)
        {
            var bone = bones[index];
            if (string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            indexByName[bone.Name] = index;
        }

        for (var index = 0; index < bones.Count; index++)
        {
            var bone = bones[index];
            if (string.IsNullOrWhiteSpace(bone.Parent))
            {
                continue;
            }

            // DetectCycles still visits a self-parented bone, so it is also reported there as the
            // cycle "a -> a".
            if (bone.Name.Equals(bone.Parent, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "self_parent_bone",
                    $"Bone '{bone.Name}' cannot parent itself.",
                    $"$.bones[{index}].parent",
                    "Assign a different parent or make the bone a root."));
                continue;
            }

            // Lookup is case-insensitive through the map's comparer, so parent "HIPS" finds bone
            // "hips".
            if (!indexByName.ContainsKey(bone.Parent))
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "missing_parent_bone",
                    $"Bone '{bone.Name}' references missing parent '{bone.Parent}'.",
                    $"$.bones[{index}].parent",
                    "Update the parent name or add the missing parent bone."));
            }
        }

        DetectCycles(bones, indexByName, issues);

        // The template id is compared case-sensitively to exactly these two strings. Roots are
        // bones with a blank Parent. Zero roots also fails, for example when every bone sits in a
        // cycle, and the message then reports 0.
        if (templateId is "platform_humanoid" or "top_down_humanoid")
        {
            var rootEntries = bones
                .Select((bone, index) => new { Bone = bone, Index = index })
                .Where(entry => string.IsNullOrWhiteSpace(entry.Bone.Parent))
                .ToList();

            if (rootEntries.Count != 1)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "multiple_rig_roots",
                    $"The {templateId} rig contract expects one shared root, but {rootEntries.Count} root bones were found.",
                    "$.bones",
                    "Keep a single shared root for the rig hierarchy."));
            }
        }
    }

    /// <summary>
    /// Each bone has at most one parent, so every walk is a single chain upward. State 1 means the
    /// bone is on the current chain and state 2 means it is finished. visitState is shared across
    /// starting bones, so finished bones are not walked again.
    /// </summary>
    private static void DetectCycles(
        IReadOnlyList<BoneDefinition> bones,
        IReadOnlyDictionary<string, int> indexByName,
        ICollection<ProjectValidationIssue> issues)
    {
        var visitState = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var cycleStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var bone in bones)
        {
            if (string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            Visit(bone.Name, new Stack<string>());
        }

        bool Visit(string boneName, Stack<string> chain)
        {
            // Names absent from the map, such as missing parents, end the chain without further
            // issues.
            if (!indexByName.TryGetValue(boneName, out var index))
            {
                return false;
            }

            if (visitState.TryGetValue(boneName, out var state))
            {
                if (state == 1)
                {
                    // The stack enumerates newest first, so the bones pushed after boneName are
                    // taken and then reversed into oldest-to-newest order. boneName is put in
                    // front and appended in the message, so the message reads a -> b -> a.
                    var cyclePath = chain
                        .TakeWhile(name => !name.Equals(boneName, StringComparison.OrdinalIgnoreCase))
                        .Reverse()
                        .ToList();
                    cyclePath.Insert(0, boneName);
                    // For a parented to b and b parented to a, the walk from a pushes a and b,
                    // then meets a in state 1. The chain gives [b], a is inserted in front, and
                    // the message reads "a -> b -> a" at a's index. cycleStarts stops a second
                    // report for the same closing bone.
                    if (cycleStarts.Add(boneName))
                    {
                        issues.Add(ImportValidationIssueFactory.Error(
                            "bone_parent_cycle",
                            $"Rig hierarchy contains a parent cycle involving {string.Join(" -> ", cyclePath)} -> {boneName}.",
                            $"$.bones[{index}].parent",
                            "Break the cycle so every bone resolves from a valid root."));
                    }

                    return true;
                }

                return false;
            }

            // Marking before recursion is what lets a later step in the same chain recognise this
            // bone as a loop back.
            visitState[boneName] = 1;
            chain.Push(boneName);
            var parentName = bones[index].Parent;
            if (!string.IsNullOrWhiteSpace(parentName))
            {
                Visit(parentName, chain);
            }

            chain.Pop();
            // Set after popping so that later walks reaching this bone stop silently instead of
            // reporting a cycle. Recursion depth equals the chain length.
            visitState[boneName] = 2;
            return false;
        }
    }
}
