/*
 * Rebuilds project.Bones as a new list of new BoneDefinition objects, leaving the source
 * definitions and their arrays unmodified. It skips null, unnamed and case-insensitively duplicate
 * bones, forces offsets to three finite values, zeroes non-finite rest rotations and drops
 * non-finite lengths, adding a warning and a repair note for each fix. When the rig detector
 * reports a platform rig, an "origin" bone is placed at index 0 and every other root is parented
 * to it. A last pass swaps each parent name for the name the resolver returns.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class BoneDefinitionNormalizer
{
    private const string OriginBoneName = "origin";

    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        var bones = new List<BoneDefinition>();
        // The comparison ignores case, so "Spine" and "spine" collide; the first definition wins
        // and later ones are dropped with a warning.
        var boneNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var bone in project.Bones ?? Enumerable.Empty<BoneDefinition>())
        {
            if (bone is null)
            {
                continue;
            }

            // "origin" in any casing becomes lowercase "origin", so the origin checks further down
            // and the parent handling agree on one spelling.
            var name = (bone.Name ?? string.Empty).Trim();
            if (name.Equals(OriginBoneName, StringComparison.OrdinalIgnoreCase))
            {
                name = OriginBoneName;
            }

            if (name.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_bone_name",
                    "A bone with an empty name was removed during import.",
                    "$.bones",
                    "Give every bone a unique name."));
                autoRepairs.Add("Removed unnamed bone definitions.");
                continue;
            }

            if (!boneNames.Add(name))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_name",
                    $"Duplicate bone '{name}' was ignored after the first definition.",
                    "$.bones",
                    "Keep only one definition for each bone."));
                autoRepairs.Add("Removed duplicate bone definitions.");
                continue;
            }

            var offset = bone.Offset ?? Array.Empty<float>();
            // For example, [1, 2] becomes [1, 2, 0] and [1, 2, 3, 4] becomes [1, 2, 3].
            if (offset.Length != 3)
            {
                var resized = new float[3];
                for (var index = 0; index < Math.Min(offset.Length, 3); index++)
                {
                    resized[index] = offset[index];
                }

                offset = resized;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_offset",
                    $"Bone '{name}' had an invalid offset length and was padded or trimmed to 3 values.",
                    "$.bones",
                    "Use exactly 3 offset values per bone."));
                autoRepairs.Add("Normalized invalid bone offsets to 3 components.");
            }

            // Copying here means the in-place zeroing below never writes into the source bone's
            // array, even when its length was already 3.
            var normalizedOffset = offset.ToArray();
            if (ResetNonFiniteValues(normalizedOffset))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_offset_value",
                    $"Bone '{name}' had a non-finite offset value and it was reset to 0.",
                    "$.bones",
                    "Use finite offset values for every bone."));
                autoRepairs.Add("Reset non-finite bone offset values to 0.");
            }

            // The rest rotation is copied but not resized, so a null rotation stays null and a
            // rotation of any length is kept at that length.
            var normalizedRestRotation = bone.RestRotationDegrees?.ToArray();

            if (normalizedRestRotation is not null && ResetNonFiniteValues(normalizedRestRotation))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_rest_rotation",
                    $"Bone '{name}' had a non-finite rest rotation value and it was reset to 0.",
                    "$.bones",
                    "Use finite rest rotation values when authoring bone metadata."));
                autoRepairs.Add("Reset non-finite bone rest rotation values to 0.");
            }

            // Only non-finite lengths are removed; zero or negative finite lengths pass through
            // unchanged.
            float? normalizedLength = bone.Length;
            if (normalizedLength.HasValue && !float.IsFinite(normalizedLength.Value))
            {
                normalizedLength = null;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "invalid_bone_length",
                    $"Bone '{name}' had a non-finite length value and it was removed.",
                    "$.bones",
                    "Use a finite positive length value or omit the length metadata."));
                autoRepairs.Add("Removed non-finite bone length values.");
            }

            bones.Add(new BoneDefinition
            {
                Name = name,
                Parent = string.IsNullOrWhiteSpace(bone.Parent)
                    ? null
                    : bone.Parent.Trim().Equals(OriginBoneName, StringComparison.OrdinalIgnoreCase)
                        ? OriginBoneName
                        : bone.Parent.Trim(),
                Offset = normalizedOffset,
                RestRotationDegrees = normalizedRestRotation,
                Length = normalizedLength,
                RenderOrder = bone.RenderOrder
            });
        }

        if (RigTemplateDetector.LooksLikePlatformRig(bones))
        {
            var originBone = bones.FirstOrDefault(bone =>
                bone.Name.Equals(OriginBoneName, StringComparison.OrdinalIgnoreCase));

            if (originBone is null)
            {
                // Roots are reparented before the new origin is inserted, so the origin itself,
                // whose parent is null, is not made its own child.
                foreach (var rootBone in bones.Where(bone => string.IsNullOrWhiteSpace(bone.Parent)).ToList())
                {
                    rootBone.Parent = OriginBoneName;
                }

                // The added origin sits at the zero offset with no rest rotation, length or render
                // order.
                originBone = new BoneDefinition
                {
                    Name = OriginBoneName,
                    Offset = new[] { 0f, 0f, 0f },
                    Parent = null
                };

                bones.Insert(0, originBone);
                issues.Add(ImportValidationIssueFactory.Warning(
                    "shared_origin_added",
                    "The imported platform rig did not define a shared origin. An origin root was added automatically.",
                    "$.bones",
                    "Keep a shared origin root so d3.origin can represent the animated offset from the game object's origin and bind pose."));
                autoRepairs.Add("Added a shared origin root to the platform rig.");
            }
            else
            {
                // An existing origin loses any parent it had and moves to index 0. The name filter
                // below keeps it from being attached to itself.
                originBone.Parent = null;
                bones.Remove(originBone);
                bones.Insert(0, originBone);

                foreach (var otherBone in bones.Where(bone =>
                    !bone.Name.Equals(OriginBoneName, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(bone.Parent)).ToList())
                {
                    otherBone.Parent = OriginBoneName;
                }
            }
        }

        // If resolution fails, the parent keeps its trimmed text; no warning is raised here for an
        // unknown parent.
        foreach (var bone in bones.Where(bone => !string.IsNullOrWhiteSpace(bone.Parent)))
        {
            if (ProjectNameResolver.TryResolveBoneName(bones, bone.Parent, out var canonicalParent))
            {
                bone.Parent = canonicalParent;
            }
        }

        project.Bones = bones;
    }

    /// <summary>
    /// Zeroes every NaN or infinite entry in place and reports whether any changed. For example,
    /// [1, NaN, +inf] becomes [1, 0, 0] and the method returns true.
    /// </summary>
    private static bool ResetNonFiniteValues(float[] values)
    {
        var changed = false;
        for (var i = 0; i < values.Length; i++)
        {
            if (!float.IsFinite(values[i]))
            {
                values[i] = 0f;
                changed = true;
            }
        }

        return changed;
    }
}
