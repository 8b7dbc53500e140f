/*
 * Checks an ElvoLinProject against an AnimationRigContract and collects every violation instead of
 * stopping at the first. Validate runs the hash check, then the skeleton, required stances,
 * required clips and finally each stance transform. All of these append to one shared result whose
 * IsValid is true only while its issue list is empty. Keyed collections are walked in ordinal key
 * order, so the same input gives the same issue order on each run. Float comparisons go through
 * the bitwise Same overloads, so values must match exactly, with no tolerance.
 */
namespace ElvoLin.Core.AnimationContracts;

using ElvoLin.Core.Models;

public sealed class AnimationRuntimeLimits
{
    /// <summary>
    /// Defaults are 2 MiB per project, 64 MiB per source file, 128 MiB extracted from an archive,
    /// and 64 archive entries.
    /// </summary>
    public long MaxProjectBytes { get; init; } = 2L * 1024 * 1024;
    public long MaxSourceFileBytes { get; init; } = 64L * 1024 * 1024;
    public long MaxExtractedArchiveBytes { get; init; } = 128L * 1024 * 1024;
    public int MaxArchiveEntries { get; init; } = 64;
}

public sealed class AnimationContractValidationResult
{
    public bool IsValid => Issues.Count == 0;
    public List<AnimationContractIssue> Issues { get; } = [];
}

public static class AnimationRigContractValidator
{
    public static AnimationContractValidationResult Validate(
        ElvoLinProject project,
        AnimationRigContract contract)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(contract);
        var result = new AnimationContractValidationResult();
        // Recomputes the hash from the contract's content and compares ignoring case, so a
        // difference in letter case alone is not a mismatch.
        if (!string.Equals(contract.ContractHash, contract.ComputeHash(), StringComparison.OrdinalIgnoreCase))
            Add(result, "contract_hash_mismatch", "$.contractHash",
                "The contract hash does not match its content.");

        ValidateSkeleton(project.Bones, contract.TargetSkeleton, result);
        // Only checks that each required stance is present; extra stances in the project are
        // allowed here, though their transforms are still checked below.
        foreach (var stance in contract.RequiredStances.Order(StringComparer.Ordinal))
            if (!project.Stances.ContainsKey(stance))
                Add(result, "required_stance_missing", "$.stances." + stance,
                    $"Required stance '{stance}' is missing.");

        foreach (var (name, expected) in contract.Clips.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (!project.Clips.TryGetValue(name, out var actual))
            {
                Add(result, "required_clip_missing", $"$.clips.{name}",
                    $"Required clip '{name}' is missing.");
                // Skips ValidateClip, which needs an actual clip to compare against.
                continue;
            }
            ValidateClip(name, actual, expected, result);
        }

        // Bone names come from the contract, not the project, so a transform on a bone that exists
        // only in the project is still reported as unknown.
        var bones = contract.TargetSkeleton.Select(bone => bone.Name).ToHashSet(StringComparer.Ordinal);
        foreach (var (stanceName, stance) in project.Stances.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var (bone, transform) in stance.D3.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                var path = $"$.stances.{stanceName}.d3.{bone}";
                if (!bones.Contains(bone))
                    Add(result, "unknown_target_bone", path,
                        $"Transform targets unknown bone '{bone}'.");
                // A channel without a value passes; any NaN or infinity gives one issue for the
                // whole transform, not one per channel.
                if (!Finite(transform.Rx) || !Finite(transform.Ry) || !Finite(transform.Rz) ||
                    !Finite(transform.Px) || !Finite(transform.Py) || !Finite(transform.Pz))
                    Add(result, "non_finite_transform", path,
                        "Bone transforms must contain only finite numbers.");
                // These three checks are independent, so one transform can add up to three issues.
                if (transform.HasPosition && !contract.AllowedTranslationBones.Contains(bone))
                    Add(result, "translation_channel_locked", path,
                        $"Bone '{bone}' is not approved for translation.");
            }
        }
        return result;
    }

    private static void ValidateSkeleton(
        IReadOnlyList<BoneDefinition> actual,
        IReadOnlyList<BoneDefinition> expected,
        AnimationContractValidationResult result)
    {
        // A null or wrong-length skeleton adds a single issue and returns, so the indexed loop
        // below never reads past either list.
        if (actual is null || actual.Count != expected.Count)
        {
            Add(result, "target_skeleton_changed", "$.bones",
                $"Target skeleton must contain exactly {expected.Count} bones.");
            return;
        }
        // Bones are compared by position, so the same bones in a different order fail too, and
        // each differing index adds its own issue.
        for (var index = 0; index < expected.Count; index++)
        {
            var bone = actual[index];
            var approved = expected[index];
            var path = $"$.bones[{index}]";
            if (!string.Equals(bone.Name, approved.Name, StringComparison.Ordinal) ||
                !string.Equals(bone.Parent, approved.Parent, StringComparison.Ordinal) ||
                bone.RenderOrder != approved.RenderOrder ||
                !Same(bone.Offset, approved.Offset) ||
                !Same(bone.RestRotationDegrees, approved.RestRotationDegrees) ||
                !Same(bone.Length, approved.Length))
                Add(result, "target_skeleton_changed", path,
                    "Bone name, parent, offsets, rest pose, length, and order are contract-locked.");
        }
    }

    private static void ValidateClip(
        string name,
        ClipData actual,
        AnimationClipContract expected,
        AnimationContractValidationResult result)
    {
        var path = $"$.clips.{name}";
        if (actual.Loop != expected.Loop)
            Add(result, "clip_loop_changed", path + ".loop", "Loop is contract-locked.");
        if (!Same(actual.TotalDur, expected.TotalDurationSeconds))
            Add(result, "clip_duration_changed", path + ".totalDur",
                "Duration is contract-locked.");
        if (!Same(actual.Events, expected.Events))
            Add(result, "clip_events_changed", path + ".events",
                "Events are contract-locked.");
        // On a count mismatch the per-phase loop is skipped, since the indices would not line up.
        if (actual.Phases.Count != expected.Phases.Count)
            Add(result, "clip_phase_topology_changed", path + ".phases",
                "Phase count is contract-locked.");
        else
            for (var index = 0; index < expected.Phases.Count; index++)
            {
                var phase = actual.Phases[index];
                var expectedPhase = expected.Phases[index];
                if (!string.Equals(phase.Stance, expectedPhase.Stance, StringComparison.Ordinal) ||
                    !Same(phase.Fraction, expectedPhase.Fraction) ||
                    !string.Equals(phase.Ease, expectedPhase.Ease, StringComparison.Ordinal))
                    Add(result, "clip_phase_topology_changed", $"{path}.phases[{index}]",
                        "Stance name, fraction, and easing are contract-locked.");
            }
        var attack = actual.AttackPhases;
        var expectedAttack = expected.AttackPhases;
        // Flags the clip when only one side has attack metadata, or when both have it and any
        // fraction differs; when both are null, it passes.
        if ((attack is null) != (expectedAttack is null) ||
            (attack is not null && expectedAttack is not null &&
             (!Same(attack.WindupFraction, expectedAttack.WindupFraction) ||
              !Same(attack.StrikeFraction, expectedAttack.StrikeFraction) ||
              !Same(attack.RecoveryFraction, expectedAttack.RecoveryFraction) ||
              !Same(attack.HitFraction, expectedAttack.HitFraction))))
            Add(result, "attack_phase_metadata_changed", path + ".attackPhases",
                "Attack phase metadata is contract-locked.");
    }

    private static bool Same(IReadOnlyDictionary<string, float> actual, IReadOnlyDictionary<string, float> expected)
    {
        // Equal counts plus every expected key being found in actual means the key sets match; the
        // lookups use actual's own comparer.
        if (actual.Count != expected.Count) return false;
        foreach (var (key, value) in expected)
            if (!actual.TryGetValue(key, out var received) || !Same(received, value))
                return false;
        return true;
    }

    private static bool Same(float[] actual, float[] expected)
    {
        // Two nulls are the same reference and count as equal; a single null does not.
        if (ReferenceEquals(actual, expected)) return true;
        if (actual is null || expected is null || actual.Length != expected.Length) return false;
        for (var index = 0; index < actual.Length; index++)
            if (!Same(actual[index], expected[index])) return false;
        return true;
    }

    /// <summary>
    /// Two nulls are equal; a null and a value are not.
    /// </summary>
    private static bool Same(float? actual, float? expected) =>
        actual.HasValue == expected.HasValue &&
        (!actual.HasValue || Same(actual.Value, expected!.Value));

    /// <summary>
    /// Compares raw bits rather than using ==: 0f and -0f differ, while two NaNs with identical
    /// bits count as equal.
    /// </summary>
    private static bool Same(float actual, float expected) =>
        BitConverter.SingleToInt32Bits(actual) == BitConverter.SingleToInt32Bits(expected);

    private static bool Finite(float? value) => !value.HasValue || Finite(value.Value);
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static void Add(
        AnimationContractValidationResult result,
        string code,
        string path,
        string message) => result.Issues.Add(new AnimationContractIssue(code, path, message));
}
