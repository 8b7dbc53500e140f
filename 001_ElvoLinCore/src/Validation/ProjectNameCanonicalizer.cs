/*
 * Rewrites stance, bone-mask and bone-binding keys on a project into single ordinal spellings,
 * reporting each change or dropped entry as a warning plus an auto-repair note. Stance and mask
 * keys are collapsed first, keeping the first of any case-only duplicates. Phase stance names are
 * then resolved against the project. Finally, the bone-keyed maps on the project, on each mask and
 * on each stance are rebuilt through CanonicalizeBindings. Every rebuilt map uses an ordinal
 * comparer, and when two keys end up equal only the first one enumerated is kept.
 */
using System.Globalization;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Canonicalizes human-facing stance and bone key casing during import.
/// This is intentionally narrow: only resolve exact matches or clear case-only mismatches.
/// Ambiguous normalization stays issue-only elsewhere.
/// </summary>
public static class ProjectNameCanonicalizer
{
    /// <summary>
    /// All three arguments are required, and the project's Stances, BoneMasks, Clips and each
    /// clip's Phases are iterated without null checks.
    /// </summary>
    public static void Canonicalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(issues);
        ArgumentNullException.ThrowIfNull(autoRepairs);

        // Stance keys are collapsed before phase references are resolved, so the resolver is
        // handed a project whose stance keys are already unique ignoring case.
        CanonicalizeStanceNames(project, issues, autoRepairs);
        CanonicalizeBoneMaskNames(project, issues, autoRepairs);
        CanonicalizePhaseStanceReferences(project, issues, autoRepairs);
        CanonicalizeBoneReferences(project, issues, autoRepairs);
    }

    private static void CanonicalizeStanceNames(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        // Example: keys Idle then idle keep Idle and drop idle with a warning naming both; from
        // here on the surviving map compares keys ordinally.
        var normalized = new Dictionary<string, StanceData>(StringComparer.Ordinal);
        // Maps each kept key, ignoring case, to its stored spelling so the collision message can
        // name the definition that won.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in project.Stances)
        {
            if (seen.TryGetValue(pair.Key, out var previousKey))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_stance_name_case_collision",
                    $"Stance '{pair.Key}' differs only by case from '{previousKey}' and was ignored after the first definition.",
                    "$.stances." + pair.Key,
                    "Keep only one canonical spelling for each stance name."));
                autoRepairs.Add("Collapsed case-only duplicate stance names.");
                continue;
            }

            seen[pair.Key] = pair.Key;
            normalized[pair.Key] = pair.Value;
        }

        project.Stances = normalized;
    }

    /// <summary>
    /// Applies the same first-wins case collapse as stance names, here to bone-mask keys.
    /// </summary>
    private static void CanonicalizeBoneMaskNames(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        var normalized = new Dictionary<string, BoneMaskData>(StringComparer.Ordinal);
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in project.BoneMasks)
        {
            if (seen.TryGetValue(pair.Key, out var previousKey))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_mask_name_case_collision",
                    $"Bone mask '{pair.Key}' differs only by case from '{previousKey}' and was ignored after the first definition.",
                    "$.boneMasks." + pair.Key,
                    "Keep only one canonical spelling for each bone mask name."));
                autoRepairs.Add("Collapsed case-only duplicate bone-mask names.");
                continue;
            }

            seen[pair.Key] = pair.Key;
            normalized[pair.Key] = pair.Value;
        }

        project.BoneMasks = normalized;
    }

    /// <summary>
    /// Only phases whose stance the resolver recognizes are touched. An unresolved name is left as
    /// written, and a resolved name that already matches ordinally produces no warning.
    /// </summary>
    private static void CanonicalizePhaseStanceReferences(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        foreach (var (clipName, clip) in project.Clips)
        {
            foreach (var phase in clip.Phases)
            {
                if (!ProjectNameResolver.TryResolveStanceName(project, phase.Stance, out var canonical))
                {
                    continue;
                }

                if (!string.Equals(phase.Stance, canonical, StringComparison.Ordinal))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "phase_stance_canonicalized",
                        $"Clip '{clipName}' phase stance '{phase.Stance}' was canonicalized to '{canonical}'.",
                        "$.clips." + clipName + ".phases",
                        "Keep phase stance names aligned with the stored stance key."));
                    autoRepairs.Add("Canonicalized phase stance references to stored stance names.");
                    phase.Stance = canonical;
                }
            }
        }
    }

    /// <summary>
    /// Project bone assets and each stance's bone assets also warn about keys that match no rig
    /// bone. Mask weights and d3/d2 keys are canonicalized without that warning.
    /// </summary>
    private static void CanonicalizeBoneReferences(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        project.BoneAssets = CanonicalizeBindings(
            project.BoneAssets,
            project.Bones,
            "$.boneAssets",
            "project_bone_asset_canonicalized",
            "Project bone asset binding '{0}' was canonicalized to '{1}'.",
            "Keep project bone-asset keys aligned with the rig bone names.",
            issues,
            autoRepairs,
            "Canonicalized project bone-asset keys.",
            "unknown_project_bone_asset");

        foreach (var (maskName, mask) in project.BoneMasks)
        {
            // Mask and stance names are embedded in a format string, so their braces are doubled;
            // a name like a{b} would otherwise make string.Format throw.
            mask.Weights = CanonicalizeBindings(
                mask.Weights,
                project.Bones,
                "$.boneMasks." + maskName + ".weights",
                "bone_mask_bone_canonicalized",
                "Bone mask '" + maskName.Replace("{", "{{").Replace("}", "}}") + "' key '{0}' was canonicalized to '{1}'.",
                "Keep bone mask keys aligned with the rig bone names.",
                issues,
                autoRepairs,
                "Canonicalized bone-mask bone keys.");
        }

        foreach (var (stanceName, stance) in project.Stances)
        {
            stance.D3 = CanonicalizeBindings(
                stance.D3,
                project.Bones,
                "$.stances." + stanceName + ".d3",
                "stance_bone_canonicalized",
                "Stance '" + stanceName.Replace("{", "{{").Replace("}", "}}") + "' d3 key '{0}' was canonicalized to '{1}'.",
                "Keep stance d3 keys aligned with the rig bone names.",
                issues,
                autoRepairs,
                "Canonicalized stance d3 bone keys.");
            stance.D2 = CanonicalizeBindings(
                stance.D2,
                project.Bones,
                "$.stances." + stanceName + ".d2",
                "stance_2d_bone_canonicalized",
                "Stance '" + stanceName.Replace("{", "{{").Replace("}", "}}") + "' d2 key '{0}' was canonicalized to '{1}'.",
                "Keep stance d2 keys aligned with the rig bone names.",
                issues,
                autoRepairs,
                "Canonicalized stance d2 bone keys.");
            stance.BoneAssets = CanonicalizeBindings(
                stance.BoneAssets,
                project.Bones,
                "$.stances." + stanceName + ".boneAssets",
                "stance_bone_asset_canonicalized",
                "Stance '" + stanceName.Replace("{", "{{").Replace("}", "}}") + "' bone asset key '{0}' was canonicalized to '{1}'.",
                "Keep stance bone-asset keys aligned with the rig bone names.",
                issues,
                autoRepairs,
                "Canonicalized stance bone-asset keys.",
                "unknown_stance_bone_asset");
        }
    }

    /// <summary>
    /// Rebuilds one bone-keyed map. Each key is resolved against the rig, and an unresolved key is
    /// kept as is, optionally with the unknown-bone warning. A key that changed gets the caller's
    /// warning and repair note, and a key already present in the new map is dropped with a
    /// collision warning. Example: if the resolver maps both L_Arm and l_arm to l_arm, the first
    /// becomes l_arm with a canonicalized warning and the second is dropped as a duplicate.
    /// </summary>
    private static Dictionary<string, TValue> CanonicalizeBindings<TValue>(
        IDictionary<string, TValue> values,
        IReadOnlyCollection<BoneDefinition> bones,
        string pathPrefix,
        string warningCode,
        string messageFormat,
        string suggestedFix,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs,
        string autoRepairMessage,
        string? unknownBoneCode = null)
    {
        var normalized = new Dictionary<string, TValue>(StringComparer.Ordinal);
        foreach (var pair in values)
        {
            var effectiveKey = pair.Key;
            if (ProjectNameResolver.TryResolveBoneLikeName(bones, pair.Key, out var canonical))
            {
                effectiveKey = canonical;
            }
            else if (unknownBoneCode is not null)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    unknownBoneCode,
                    $"Binding key '{pair.Key}' at {pathPrefix} does not match any rig bone and was kept unchanged.",
                    pathPrefix + "." + pair.Key,
                    "Bind to an existing rig bone, or remove the stale binding."));
            }

            // Issue paths use the key as written in the input, not the canonical spelling, so they
            // point at the original entry.
            if (!string.Equals(pair.Key, effectiveKey, StringComparison.Ordinal))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    warningCode,
                    string.Format(CultureInfo.InvariantCulture, messageFormat, pair.Key, effectiveKey),
                    pathPrefix + "." + pair.Key,
                    suggestedFix));
                autoRepairs.Add(autoRepairMessage);
            }

            // This is an ordinal check, so only keys that became exactly equal collide, and the
            // first value enumerated wins.
            if (normalized.ContainsKey(effectiveKey))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_bone_key_after_canonicalization",
                    $"'{pair.Key}' collides with '{effectiveKey}' after canonicalization and was ignored after the first value.",
                    pathPrefix + "." + pair.Key,
                    "Keep only one spelling for each bone key."));
                autoRepairs.Add("Collapsed duplicate bone keys created by canonicalization.");
                continue;
            }

            normalized[effectiveKey] = pair.Value;
        }

        return normalized;
    }
}
