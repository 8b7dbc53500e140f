/*
 * Rebuilds project.BoneMasks keyed by trimmed, case-sensitive names, dropping blank names and
 * keeping the first mask when trimmed names collide. Each surviving mask object is reused: its
 * Weights map is replaced by a cleaned copy, with blank keys and non-finite weights removed,
 * values clamped to 0..1, zero weights dropped and repeated bones collapsed. Unknown bones raise a
 * warning but stay in the mask. A mask left with no weights gets an Error and is still kept.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class BoneMaskNormalizer
{
    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        ArgumentNullException.ThrowIfNull(project);

        // The ordinal comparer makes "Walk" and "walk" separate masks, while " walk" and "walk"
        // collide once trimmed.
        var boneMasks = new Dictionary<string, BoneMaskData>(StringComparer.Ordinal);

        foreach (var entry in project.BoneMasks ?? new Dictionary<string, BoneMaskData>())
        {
            var boneMaskName = entry.Key?.Trim() ?? string.Empty;
            if (boneMaskName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_bone_mask_name",
                    "A bone mask with an empty name was ignored.",
                    "$.boneMasks",
                    "Give every bone mask a unique name."));
                continue;
            }

            if (boneMasks.ContainsKey(boneMaskName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_mask_name",
                    $"Bone mask '{boneMaskName}' was defined more than once. The first definition was kept.",
                    $"$.boneMasks.{boneMaskName}",
                    "Give every bone mask a unique name."));
                autoRepairs.Add("Collapsed duplicate bone mask definitions.");
                continue;
            }

            var boneMask = entry.Value ?? new BoneMaskData();
            // A null Weights map is written back onto the source object as empty before the loop
            // reads it.
            boneMask.Weights ??= new Dictionary<string, float>();
            var normalizedWeights = new Dictionary<string, float>(StringComparer.Ordinal);

            foreach (var weight in boneMask.Weights)
            {
                var boneName = weight.Key?.Trim() ?? string.Empty;
                if (boneName.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "empty_bone_mask_bone",
                        $"Bone mask '{boneMaskName}' contained an empty bone key and it was ignored.",
                        $"$.boneMasks.{boneMaskName}.weights",
                        "Keep only named rig bones in bone masks."));
                    autoRepairs.Add("Removed empty bone-mask entries.");
                    continue;
                }

                if (!float.IsFinite(weight.Value))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_bone_mask_weight",
                        $"Bone mask '{boneMaskName}' had a non-finite weight on '{boneName}'. The entry was removed.",
                        $"$.boneMasks.{boneMaskName}.weights.{boneName}",
                        "Use finite weights between 0 and 1."));
                    autoRepairs.Add("Removed non-finite bone-mask weights.");
                    continue;
                }

                // For example, 1.2 becomes 1 with a warning, and -0.3 becomes 0 with a warning
                // before being removed just below. The 0.0001 tolerance lets a value like 1.00005
                // be clamped to 1 silently.
                var clampedWeight = Math.Clamp(weight.Value, 0f, 1f);
                if (Math.Abs(clampedWeight - weight.Value) > 0.0001f)
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "bone_mask_weight_clamped",
                        $"Bone mask '{boneMaskName}' weight '{boneName}' was clamped to the 0..1 range.",
                        $"$.boneMasks.{boneMaskName}.weights.{boneName}",
                        "Keep bone mask weights in the 0..1 range."));
                    autoRepairs.Add("Clamped bone-mask weights to the 0..1 range.");
                }

                // Zero weights are dropped with a repair note but no issue, since they have no
                // effect on the mask.
                if (clampedWeight <= 0f)
                {
                    autoRepairs.Add("Removed zero-weight bone-mask entries.");
                    continue;
                }

                // The check reads project.Bones as it stands when this runs and is skipped when
                // that list is null or empty. An unmatched bone is reported but its weight is
                // still kept.
                if (project.Bones is { Count: > 0 } && !ProjectNameResolver.TryResolveBoneName(project.Bones, boneName, out _))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_bone_mask_bone",
                        $"Bone mask '{boneMaskName}' references unknown bone '{boneName}'.",
                        $"$.boneMasks.{boneMaskName}.weights.{boneName}",
                        "Remove unknown mask bones or add them to the rig definition."));
                }

                // A repeat can only come from two source keys that trim to the same name, such as
                // "arm" and "arm "; the first value wins.
                if (!normalizedWeights.TryAdd(boneName, clampedWeight))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "duplicate_bone_mask_bone",
                        $"Bone mask '{boneMaskName}' repeated bone '{boneName}'. The first value was kept.",
                        $"$.boneMasks.{boneMaskName}.weights.{boneName}",
                        "Keep one entry per bone in each mask."));
                    autoRepairs.Add("Collapsed duplicate bone entries inside a bone mask.");
                }
            }

            boneMask.Weights = normalizedWeights;
            // An empty mask is flagged as an Error but still stored below, so later stages still
            // see it.
            if (boneMask.Weights.Count == 0)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "empty_bone_mask",
                    $"Bone mask '{boneMaskName}' does not contain any usable weighted bones.",
                    $"$.boneMasks.{boneMaskName}",
                    "Add at least one rig bone with a weight greater than 0."));
            }

            boneMasks[boneMaskName] = boneMask;
        }

        project.BoneMasks = boneMasks;
    }
}
