/*
 * Checks left/right symmetry of a skeleton by comparing the lengths of bones whose names differ
 * only by an "l_" or "r_" prefix. It reports each pair whose relative length difference exceeds a
 * percentage threshold, which defaults to 5. Lengths are first gathered by name. Each mirrored
 * pair is then examined once, from the side whose name sorts first ordinally.
 */
namespace ElvoLin.Core.Validation;
using System;
using System.Collections.Generic;
using ElvoLin.Core.Models;

public readonly record struct ProportionIssue(
    string LeftBone,
    string RightBone,
    float LeftLength,
    float RightLength,
    float RelativeDeltaPercent);

public static class SkeletonProportionValidator
{
    private const float DefaultThresholdPercent = 5f;

    public static IReadOnlyList<ProportionIssue> Validate(ElvoLinProject? project, float thresholdPercent = DefaultThresholdPercent)
    {
        var issues = new List<ProportionIssue>();
        if (project?.Bones == null || project.Bones.Count == 0)
        {
            return issues;
        }

        // The default comparer is ordinal and case-sensitive, so "L_arm" gets no counterpart. With
        // duplicate names, the last bone wins.
        var lengthByName = new Dictionary<string, float>(project.Bones.Count);
        foreach (BoneDefinition bone in project.Bones)
        {
            if (bone == null || string.IsNullOrWhiteSpace(bone.Name))
            {
                continue;
            }

            lengthByName[bone.Name] = ResolveLength(bone);
        }

        foreach ((string boneName, float length) in lengthByName)
        {
            // Skipping names that sort at or after their counterpart reports each pair once, and
            // because "l_" sorts before "r_" the left bone is always LeftBone. A bone whose mirror
            // is absent is skipped.
            if (!TryGetSymmetricCounterpart(boneName, out string? counterpart) ||
                counterpart == null ||
                string.CompareOrdinal(boneName, counterpart) >= 0 ||
                !lengthByName.TryGetValue(counterpart, out float counterpartLength))
            {
                continue;
            }

            float denominator = MathF.Max(length, counterpartLength);
            // Two zero or near-zero lengths would divide by almost nothing, so such pairs are
            // ignored.
            if (denominator <= 0.0001f)
            {
                continue;
            }

            // Dividing by the longer bone keeps the result between 0 and 100. Lengths 2.0 and 1.8
            // give 0.2 / 2.0 * 100 = 10, which exceeds 5 and is reported; a delta exactly at the
            // threshold is not.
            float relativeDeltaPercent = MathF.Abs(length - counterpartLength) / denominator * 100f;
            if (relativeDeltaPercent <= thresholdPercent)
            {
                continue;
            }

            issues.Add(new ProportionIssue(boneName, counterpart, length, counterpartLength, relativeDeltaPercent));
        }

        return issues;
    }

    private static float ResolveLength(BoneDefinition bone)
    {
        // A positive explicit length takes priority. Otherwise the length is the offset's
        // Euclidean magnitude, so an offset (3, 4, 0) gives 5, and an offset with fewer than three
        // components gives 0.
        if (bone.Length is { } explicitLength && explicitLength > 0f)
        {
            return explicitLength;
        }

        float[]? offset = bone.Offset;
        if (offset == null || offset.Length < 3)
        {
            return 0f;
        }

        return MathF.Sqrt((offset[0] * offset[0]) + (offset[1] * offset[1]) + (offset[2] * offset[2]));
    }

    private static bool TryGetSymmetricCounterpart(string boneName, out string? counterpart)
    {
        if (boneName.StartsWith("l_", StringComparison.Ordinal))
        {
            // Only the two-character prefix is swapped, so "l_thigh" maps to "r_thigh".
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
