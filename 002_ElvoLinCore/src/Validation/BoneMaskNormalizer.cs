/*
 * Rebuilds project.BoneMasks into a new ordinal dictionary keyed by trimmed mask name, keeping the
 * first mask for each name and filling in a missing mask or weight map. Each mask's weights are
 * rebuilt the same way. Entries with blank bone names, non-finite weights or weights that clamp to
 * 0 are dropped, the rest are clamped into 0..1, and repeated bone names keep their first value.
 * Unknown bones only raise a warning and stay in the mask, and a mask left with no weights raises
 * an error but is still kept.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

internal static class BoneMaskNormalizer
{
    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Ordinal comparer, so mask names that differ only in case are separate masks, unlike bone
        // names, which are deduplicated case-insensitively.
        Dictionary<string, BoneMaskData> normalizedMasks = new(StringComparer.Ordinal);

        foreach (KeyValuePair<string, BoneMaskData> rawMask in project.BoneMasks ?? new Dictionary<string, BoneMaskData>())
        {
            string trimmedMaskName = rawMask.Key?.Trim() ?? string.Empty;
            if (trimmedMaskName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_bone_mask_name",
                    "A bone mask with an empty name was ignored.",
                    "$.boneMasks",
                    "Give every bone mask a unique name."));
                // Unlike the other skips, an ignored unnamed mask records no auto-repair message.
                continue;
            }

            if (normalizedMasks.ContainsKey(trimmedMaskName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_mask_name",
                    $"Bone mask '{trimmedMaskName}' was defined more than once. The first definition was kept.",
                    $"$.boneMasks.{trimmedMaskName}",
                    "Give every bone mask a unique name."));
                autoRepairs.Add("Collapsed duplicate bone mask definitions.");
                continue;
            }

            // The input mask object is reused and changed in place, not copied. A null mask
            // becomes an empty one and ends with the empty_bone_mask error below.
            BoneMaskData maskOrFallback = rawMask.Value ?? new BoneMaskData();
            maskOrFallback.Weights ??= new Dictionary<string, float>();

            Dictionary<string, float> normalizedWeights = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, float> weight in maskOrFallback.Weights)
            {
                string trimmedBoneName = weight.Key?.Trim() ?? string.Empty;
                if (trimmedBoneName.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "empty_bone_mask_bone",
                        $"Bone mask '{trimmedMaskName}' contained an empty bone key and it was ignored.",
                        $"$.boneMasks.{trimmedMaskName}.weights",
                        "Keep only named rig bones in bone masks."));
                    autoRepairs.Add("Removed empty bone-mask entries.");
                    continue;
                }

                if (!float.IsFinite(weight.Value))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "invalid_bone_mask_weight",
                        $"Bone mask '{trimmedMaskName}' had a non-finite weight on '{trimmedBoneName}'. The entry was removed.",
                        $"$.boneMasks.{trimmedMaskName}.weights.{trimmedBoneName}",
                        "Use finite weights between 0 and 1."));
                    autoRepairs.Add("Removed non-finite bone-mask weights.");
                    continue;
                }

                float normalizedWeight = Math.Clamp(weight.Value, 0f, 1f);
                // Reports only clamps that moved the value by more than 0.0001: 1.5 becomes 1 with
                // a warning, while 1.00005 becomes 1 silently.
                if (Math.Abs(normalizedWeight - weight.Value) > 0.0001f)
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "bone_mask_weight_clamped",
                        $"Bone mask '{trimmedMaskName}' weight '{trimmedBoneName}' was clamped to the 0..1 range.",
                        $"$.boneMasks.{trimmedMaskName}.weights.{trimmedBoneName}",
                        "Keep bone mask weights in the 0..1 range."));
                    autoRepairs.Add("Clamped bone-mask weights to the 0..1 range.");
                }

                // Runs after clamping, so a negative weight such as -0.2 becomes 0, gets the clamp
                // warning, and is then dropped here. A weight that was already 0 leaves no issue,
                // only a repair message.
                if (normalizedWeight <= 0f)
                {
                    autoRepairs.Add("Removed zero-weight bone-mask entries.");
                    continue;
                }

                // Checked only when the project has bones, against project.Bones as it is when
                // this runs. An unknown bone is reported, but its weight is still kept.
                if (project.Bones is { Count: > 0 }
                    && !ProjectNameResolver.TryResolveBoneName(project.Bones, trimmedBoneName, out _))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "unknown_bone_mask_bone",
                        $"Bone mask '{trimmedMaskName}' references unknown bone '{trimmedBoneName}'.",
                        $"$.boneMasks.{trimmedMaskName}.weights.{trimmedBoneName}",
                        "Remove unknown mask bones or add them to the rig definition."));
                }

                // Keys are trimmed before this point, so ' arm' and 'arm' collide and the later
                // value is discarded.
                if (!normalizedWeights.TryAdd(trimmedBoneName, normalizedWeight))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "duplicate_bone_mask_bone",
                        $"Bone mask '{trimmedMaskName}' repeated bone '{trimmedBoneName}'. The first value was kept.",
                        $"$.boneMasks.{trimmedMaskName}.weights.{trimmedBoneName}",
                        "Keep one entry per bone in each mask."));
                    autoRepairs.Add("Collapsed duplicate bone entries inside a bone mask.");
                }
            }

            maskOrFallback.Weights = normalizedWeights;
            // An empty mask is an error rather than a warning, but it is still stored below.
            if (maskOrFallback.Weights.Count == 0)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "empty_bone_mask",
                    $"Bone mask '{trimmedMaskName}' does not contain any usable weighted bones.",
                    $"$.boneMasks.{trimmedMaskName}",
                    "Add at least one rig bone with a weight greater than 0."));
            }

            normalizedMasks[trimmedMaskName] = maskOrFallback;
        }

        project.BoneMasks = normalizedMasks;
    }
}
