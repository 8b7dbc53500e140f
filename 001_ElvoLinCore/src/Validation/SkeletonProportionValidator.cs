using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Detects symmetric bones (l_/r_ prefix pairs) whose rest lengths differ by more than
/// the configured tolerance. Pure model code — no Avalonia or renderer dependency.
/// </summary>
public static class SkeletonProportionValidator
{
    private const float DefaultThresholdPercent = 5f;

    /// <summary>
    /// Validates left/right symmetry for all symmetric bone pairs in the project.
    /// Returns an empty collection when no pairs exceed the threshold.
    /// </summary>
    /// <param name="project">Project whose bones are validated (bind pose lengths used).</param>
    /// <param name="thresholdPercent">Maximum allowed length difference as a percentage (default 5%).</param>
    public static IReadOnlyList<ProportionIssue> Validate(ElvoLinProject project, float thresholdPercent = DefaultThresholdPercent)
    {
        var issues = new List<ProportionIssue>();
        if (project?.Bones is null || project.Bones.Count == 0)
        {
            return issues;
        }

        // Build a length lookup; skip bones with no resolvable length.
        var lengths = new Dictionary<string, float>(project.Bones.Count);
        foreach (var bone in project.Bones)
        {
            if (bone is null || string.IsNullOrWhiteSpace(bone.Name)) continue;
            // Duplicate names keep the last bone's length. The key comparison is case-sensitive.
            lengths[bone.Name] = ResolveLength(bone);
        }

        // Walk every bone, find its symmetric counterpart (l_X <-> r_X), and compare.
        foreach (var (name, length) in lengths)
        {
            if (!TryGetSymmetricCounterpart(name, out var counterpartName)) continue;
            if (counterpartName is null) continue;
            // Only the name that sorts first ordinally does the comparison. "l_" sorts before
            // "r_", so the left bone always reports.
            if (string.CompareOrdinal(name, counterpartName) >= 0) continue; // check each pair once

            if (!lengths.TryGetValue(counterpartName, out var counterpartLength)) continue;

            // Named avg but holds the larger length. For example, 10 vs 9 gives 1/10 = 10%.
            var avg = MathF.Max(length, counterpartLength);
            // Skips pairs where both lengths are about zero, which avoids dividing by zero.
            if (avg <= 0.0001f) continue;

            var percentDiff = MathF.Abs(length - counterpartLength) / avg * 100f;
            if (percentDiff <= thresholdPercent) continue;

            issues.Add(new ProportionIssue(name, counterpartName, length, counterpartLength, percentDiff));
        }

        return issues;
    }

    private static float ResolveLength(BoneDefinition bone)
    {
        // An explicit positive length wins. Otherwise the length of the first three offset
        // components is used, e.g. (3,4,0) gives 5.
        if (bone.Length is > 0f) return bone.Length.Value;
        var offset = bone.Offset;
        // Bones without a usable length resolve to 0. If only one side of a pair is 0, the
        // difference is 100%.
        if (offset is null || offset.Length < 3) return 0f;

        var dx = offset[0];
        var dy = offset[1];
        var dz = offset[2];
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static bool TryGetSymmetricCounterpart(string boneName, out string? counterpart)
    {
        if (boneName.StartsWith("l_", StringComparison.Ordinal))
        {
            counterpart = "r_" + boneName[2..];
            return true;
        }
        if (boneName.StartsWith("r_", StringComparison.Ordinal))
        {
            counterpart = "l_" + boneName[2..];
            return true;
        }
        counterpart = null;
        return false;
    }
}
