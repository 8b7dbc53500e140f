/*
 * Rebuilds project.Bones from the imported definitions. Each kept bone becomes a new
 * BoneDefinition with a trimmed name, a finite three-value offset, finite rest rotation values and
 * a finite or absent length, and each repair adds a warning to issues and a message to
 * autoRepairs. Names are deduplicated case-insensitively, and the first definition wins. When
 * RigTemplateDetector flags the result as a platform rig, a bone named origin is placed first and
 * every other root hangs from it. Parent names are then resolved against the rebuilt list, which
 * replaces project.Bones only at the end.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

internal static class BoneDefinitionNormalizer
{
    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        List<BoneDefinition> normalized = [];
        // Case-insensitive, so 'Arm' after 'arm' counts as a duplicate and is dropped, and the
        // first spelling is the one kept.
        HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);

        foreach (BoneDefinition bone in project.Bones ?? Enumerable.Empty<BoneDefinition>())
        {
            // Null entries are dropped silently, with no issue or repair recorded.
            if (bone is null)
                continue;

            string trimmedName = (bone.Name ?? string.Empty).Trim();
            // Any casing of origin is rewritten so the stored name is exactly 'origin', matching
            // how parent references are rewritten below.
            if (trimmedName.Equals("origin", StringComparison.OrdinalIgnoreCase))
            {
                trimmedName = "origin";
            }

            if (trimmedName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_bone_name",
                    "A bone with an empty name was removed during import.",
                    "$.bones",
                    "Give every bone a unique name."));
                autoRepairs.Add("Removed unnamed bone definitions.");
                // autoRepairs gets the same message once for each removed bone.
                continue;
            }

            if (!seenNames.Add(trimmedName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_name",
                    $"Duplicate bone '{trimmedName}' was ignored after the first definition.",
                    "$.bones",
                    "Keep only one definition for each bone."));
                autoRepairs.Add("Removed duplicate bone definitions.");
                continue;
            }

            // A null offset is treated as empty, so the resize below turns it into [0, 0, 0].
            float[] offset = bone.Offset ?? Array.Empty<float>();
            if (offset.Length != 3)
            {
                // Copies up to three leading values and zero-fills the rest: [1, 2] becomes [1, 2,
                // 0] and [1, 2, 3, 4] becomes [1, 2, 3].
                float[] resized = new float[3];
                for (int i = 0; i < Math.Min(offset.Length, 3); i++)
                    resized[i] = offset[i];

                offset = resized;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_offset",
                    $"Bone '{trimmedName}' had an invalid offset length and was padded or trimmed to 3 values.",
                    "$.bones",
                    "Use exactly 3 offset values per bone."));
                autoRepairs.Add("Normalized invalid bone offsets to 3 components.");
            }

            // ToArray copies, so the in-place reset below never writes into an array the source
            // bone still holds.
            float[] normalizedOffset = offset.ToArray();
            if (ResetNonFiniteValues(normalizedOffset))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_offset_value",
                    $"Bone '{trimmedName}' had a non-finite offset value and it was reset to 0.",
                    "$.bones",
                    "Use finite offset values for every bone."));
                autoRepairs.Add("Reset non-finite bone offset values to 0.");
            }

            // Rest rotation is copied, but its length is not checked, and a null rest rotation
            // stays null without any report.
            float[]? normalizedRestRotation = bone.RestRotationDegrees?.ToArray();
            if (normalizedRestRotation is not null && ResetNonFiniteValues(normalizedRestRotation))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_rest_rotation",
                    $"Bone '{trimmedName}' had a non-finite rest rotation value and it was reset to 0.",
                    "$.bones",
                    "Use finite rest rotation values when authoring bone metadata."));
                autoRepairs.Add("Reset non-finite bone rest rotation values to 0.");
            }

            float? normalizedLength = bone.Length;
            // Only non-finite lengths are removed, so zero or negative finite lengths pass through
            // unchanged.
            if (normalizedLength.HasValue && !float.IsFinite(normalizedLength.Value))
            {
                normalizedLength = null;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_length",
                    $"Bone '{trimmedName}' had a non-finite length value and it was removed.",
                    "$.bones",
                    "Use a finite positive length value or omit the length metadata."));
                autoRepairs.Add("Removed non-finite bone length values.");
            }

            // Parent is trimmed, a blank parent becomes null (a root), and any casing of origin
            // becomes 'origin'. RenderOrder is carried over as is.
            normalized.Add(new BoneDefinition
            {
                Name = trimmedName,
                Parent = string.IsNullOrWhiteSpace(bone.Parent)
                    ? null
                    : bone.Parent.Trim().Equals("origin", StringComparison.OrdinalIgnoreCase)
                        ? "origin"
                        : bone.Parent.Trim(),
                Offset = normalizedOffset,
                RestRotationDegrees = normalizedRestRotation,
                Length = normalizedLength,
                RenderOrder = bone.RenderOrder
            });
        }

        if (RigTemplateDetector.LooksLikePlatformRig(normalized))
        {
            BoneDefinition? origin = normalized.FirstOrDefault(bone =>
                bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase));
            if (origin is null)
            {
                // ToList takes a snapshot of the parentless bones before the new origin exists, so
                // the origin added below is never made its own child.
                foreach (BoneDefinition root in normalized.Where(bone => string.IsNullOrWhiteSpace(bone.Parent)).ToList())
                {
                    root.Parent = "origin";
                }

                origin = new BoneDefinition
                {
                    Name = "origin",
                    Offset = new float[3],
                    Parent = null
                };
                // Inserted at index 0 with a zero offset, so origin is first in the bone list.
                normalized.Insert(0, origin);

                issues.Add(ImportValidationIssueFactory.Warning(
                    "shared_origin_added",
                    "The imported platform rig did not define a shared origin. An origin root was added automatically.",
                    "$.bones",
                    "Keep a shared origin root so d3.origin can represent the animated offset from the game object's origin and bind pose."));
                autoRepairs.Add("Added a shared origin root to the platform rig.");
            }
            else
            {
                // An existing origin is forced to be a root and moved to the front, even if it was
                // declared with a parent.
                origin.Parent = null;
                normalized.Remove(origin);
                normalized.Insert(0, origin);

                // Every other parentless bone is hung from origin, which leaves origin as the only
                // parentless bone.
                foreach (BoneDefinition root in normalized.Where(bone => !bone.Name.Equals("origin", StringComparison.OrdinalIgnoreCase)
                                                                        && string.IsNullOrWhiteSpace(bone.Parent)))
                {
                    root.Parent = "origin";
                }
            }
        }

        // Runs after the origin handling, so 'origin' parents resolve against the inserted bone. A
        // parent that does not resolve keeps its trimmed text, and no issue is raised here.
        foreach (BoneDefinition bone in normalized.Where(bone => !string.IsNullOrWhiteSpace(bone.Parent)))
        {
            if (ProjectNameResolver.TryResolveBoneName(normalized, bone.Parent, out string? canonicalParent))
            {
                bone.Parent = canonicalParent;
            }
        }

        project.Bones = normalized;
    }

    /// <summary>
    /// Overwrites each NaN or infinite entry with 0 in place and returns true when at least one was
    /// replaced. For example, [1, NaN, ∞] becomes [1, 0, 0] and the method returns true.
    /// </summary>
    private static bool ResetNonFiniteValues(float[] values)
    {
        bool changed = false;
        for (int i = 0; i < values.Length; i++)
        {
            if (float.IsFinite(values[i]))
                continue;

            values[i] = 0f;
            changed = true;
        }

        return changed;
    }
}
