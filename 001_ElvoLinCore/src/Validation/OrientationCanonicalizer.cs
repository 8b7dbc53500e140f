/*
 * Rewrites a project in place, but only after three gates pass: the template id, given or inferred
 * from the bones, must be one of the two humanoid ids; at least one l_/r_ bone pair must exist;
 * and the pairs' x offsets must vote for the legacy layout. It then flips bone x offsets and
 * rewrites every stance's d3 and d2 maps with the same pair list. When collectors are given, it
 * also records a warning and a repair note. It returns true only when it changed data, and because
 * flipping x reverses every vote, a second call returns false.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>
/// Canonicalizes legacy viewer-relative centered left/right projects into ElvoLin's
/// model-relative orientation convention.
///
/// Bone x offsets are mirrored across the character center, and stance rotations
/// and 2D values are swapped between l_* / r_* pairs and mirrored.
///
/// This pass only handles the centered platform/top-down humanoid templates.
/// Mixed custom rigs remain untouched.
/// </summary>
public static class OrientationCanonicalizer
{
    /// <summary>
    /// Dead band for the vote: a pair whose x offsets differ by this much or less casts no vote, so
    /// near-equal positions cannot tip the result.
    /// </summary>
    private const float SideDetectEpsilon = 0.0001f;

    public static bool CanonicalizeModelRelativeSides(ElvoLinProject project)
    {
        return CanonicalizeModelRelativeSides(project, templateId: null, issues: null, autoRepairs: null);
    }

    internal static bool CanonicalizeModelRelativeSides(
        ElvoLinProject project,
        string? templateId,
        ICollection<ProjectValidationIssue>? issues,
        ICollection<string>? autoRepairs)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (project.Bones == null || project.Bones.Count == 0)
        {
            return false;
        }

        // An explicit template id takes precedence over inference, and any id other than the two
        // humanoid ones leaves the project untouched.
        var effectiveTemplateId = templateId ?? RigTemplateDetector.InferTemplateId(project.Bones);
        if (effectiveTemplateId != "platform_humanoid" && effectiveTemplateId != "top_down_humanoid")
        {
            return false;
        }

        var sidePairs = CollectSidePairs(project.Bones);
        if (sidePairs.Count == 0)
        {
            return false;
        }

        if (!LooksLegacyViewerRelativeOrientation(project.Bones, sidePairs))
        {
            return false;
        }

        // Offsets and stances are rewritten from the same decision and pair list, so stance values
        // stay matched to the flipped skeleton.
        MirrorBoneOffsetsAcrossCharacterCenter(project.Bones);
        MirrorStances(project.Stances, sidePairs);

        issues?.Add(ImportValidationIssueFactory.Warning(
            "legacy_side_orientation_migrated",
            "Legacy viewer-relative left/right orientation was auto-migrated to model-relative side semantics.",
            "$.bones",
            "Use model-relative left/right semantics where l_* and r_* match the model's own sides."));
        autoRepairs?.Add("Migrated legacy viewer-relative side orientation to model-relative semantics.");
        return true;
    }

    /// <summary>
    /// Names are trimmed and matched ignoring case, so spellings that differ only by case count
    /// once. Each l_ name whose r_ partner exists forms a pair, and the right entry is spelled r_
    /// plus the left suffix. Example: bones l_arm, r_arm and l_hand give one pair (l_arm, r_arm),
    /// and l_hand stays unpaired.
    /// </summary>
    private static List<(string LeftName, string RightName)> CollectSidePairs(IEnumerable<BoneDefinition> bones)
    {
        var names = bones
            .Where(static bone => !string.IsNullOrWhiteSpace(bone.Name))
            .Select(static bone => bone.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var pairs = new List<(string LeftName, string RightName)>();
        foreach (var name in names.Where(static name => name.StartsWith("l_", StringComparison.OrdinalIgnoreCase)))
        {
            var suffix = name[2..];
            var mirror = "r_" + suffix;
            if (names.Contains(mirror))
            {
                pairs.Add((name, mirror));
            }
        }

        return pairs;
    }

    /// <summary>
    /// Casts one vote per pair whose bones are both found: +1 when the right bone's x exceeds the
    /// left's by more than the epsilon, -1 for the reverse. A null or empty offset counts as x = 0.
    /// Example: l_arm x = -0.3 and r_arm x = 0.3 give +1; adding a pair that votes -1 makes the
    /// total 0, which reports no legacy layout.
    /// </summary>
    private static bool LooksLegacyViewerRelativeOrientation(
        IReadOnlyCollection<BoneDefinition> bones,
        IReadOnlyCollection<(string LeftName, string RightName)> sidePairs)
    {
        // Bones that share a trimmed name differing only by case resolve to the first such bone.
        var bonesByName = bones
            .Where(static bone => !string.IsNullOrWhiteSpace(bone.Name))
            .GroupBy(static bone => bone.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

        var votes = 0;
        foreach (var (leftName, rightName) in sidePairs)
        {
            if (!bonesByName.TryGetValue(leftName, out var leftBone) ||
                !bonesByName.TryGetValue(rightName, out var rightBone))
            {
                continue;
            }

            var leftX = leftBone.Offset is { Length: > 0 } ? leftBone.Offset[0] : 0f;
            var rightX = rightBone.Offset is { Length: > 0 } ? rightBone.Offset[0] : 0f;
            var delta = rightX - leftX;
            if (delta > SideDetectEpsilon)
            {
                votes++;
            }
            else if (delta < -SideDetectEpsilon)
            {
                votes--;
            }
        }

        return votes > 0;
    }

    /// <summary>
    /// Every bone with an offset has its x negated, whether or not it is paired; the other
    /// components stay as they are.
    /// </summary>
    private static void MirrorBoneOffsetsAcrossCharacterCenter(IEnumerable<BoneDefinition> bones)
    {
        foreach (var bone in bones)
        {
            if (bone.Offset == null || bone.Offset.Length == 0)
            {
                continue;
            }

            bone.Offset[0] = -bone.Offset[0];
        }
    }

    private static void MirrorStances(
        IDictionary<string, StanceData> stances,
        IReadOnlyCollection<(string LeftName, string RightName)> sidePairs)
    {
        if (stances == null)
        {
            return;
        }

        foreach (var (_, stance) in stances)
        {
            if (stance == null)
            {
                continue;
            }

            MirrorD3(stance.D3, sidePairs);
            MirrorD2(stance.D2, sidePairs);
        }
    }

    private static void MirrorD3(
        IDictionary<string, BoneRotation3D>? d3,
        IReadOnlyCollection<(string LeftName, string RightName)> sidePairs)
    {
        if (d3 == null || d3.Count == 0)
        {
            return;
        }

        // Takes a cloned snapshot because the loop overwrites d3 entries it still has to read. If
        // it read d3 directly, the right side of a pair would get back its own original value
        // after the left side was written.
        var original = d3.ToDictionary(
            static pair => pair.Key,
            static pair => CloneRotation(pair.Value),
            StringComparer.Ordinal);

        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (leftName, rightName) in sidePairs)
        {
            original.TryGetValue(leftName, out var leftRotation);
            original.TryGetValue(rightName, out var rightRotation);
            // A side absent from the stance counts as a default rotation, so both keys are always
            // written, which can add an entry the stance lacked.
            leftRotation ??= new BoneRotation3D();
            rightRotation ??= new BoneRotation3D();

            // Example: l_arm Ry = 10 and r_arm Ry = -5 become l_arm Ry = 5 and r_arm Ry = -10.
            d3[leftName] = MirrorRotation(rightRotation);
            d3[rightName] = MirrorRotation(leftRotation);

            handled.Add(leftName);
            handled.Add(rightName);
        }

        // Keys in no pair keep their key and are only mirrored. The handled set ignores case, so a
        // case variant of a pair name is skipped here rather than mirrored in place.
        foreach (var (boneName, rotation) in original)
        {
            if (handled.Contains(boneName))
            {
                continue;
            }

            d3[boneName] = MirrorRotation(rotation);
        }
    }

    private static void MirrorD2(
        IDictionary<string, float>? d2,
        IReadOnlyCollection<(string LeftName, string RightName)> sidePairs)
    {
        if (d2 == null || d2.Count == 0)
        {
            return;
        }

        // Uses the same snapshot-and-swap as d3, with values negated, and a missing side reads as
        // 0. Example: l_arm = 20 with no r_arm gives l_arm = 0 and r_arm = -20.
        var original = d2.ToDictionary(
            static pair => pair.Key,
            static pair => pair.Value,
            StringComparer.Ordinal);

        var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (leftName, rightName) in sidePairs)
        {
            original.TryGetValue(leftName, out var leftValue);
            original.TryGetValue(rightName, out var rightValue);

            d2[leftName] = -rightValue;
            d2[rightName] = -leftValue;

            handled.Add(leftName);
            handled.Add(rightName);
        }

        foreach (var (boneName, value) in original)
        {
            if (handled.Contains(boneName))
            {
                continue;
            }

            d2[boneName] = -value;
        }
    }

    /// <summary>
    /// Builds a new instance per entry so the snapshot shares no objects with d3; a null entry
    /// becomes a default rotation.
    /// </summary>
    private static BoneRotation3D CloneRotation(BoneRotation3D source)
    {
        return source == null
            ? new BoneRotation3D()
            : new BoneRotation3D
            {
                Rx = source.Rx,
                Ry = source.Ry,
                Rz = source.Rz,
                Px = source.Px,
                Py = source.Py,
                Pz = source.Pz
            };
    }

    /// <summary>
    /// Mirrors for an x flip: Ry, Rz and Px change sign while Rx, Py and Pz stay. A null Px stays
    /// null, and a null source counts as a default rotation.
    /// </summary>
    private static BoneRotation3D MirrorRotation(BoneRotation3D source)
    {
        source ??= new BoneRotation3D();
        return new BoneRotation3D
        {
            Rx = source.Rx,
            Ry = -source.Ry,
            Rz = -source.Rz,
            Px = source.Px is null ? null : -source.Px,
            Py = source.Py,
            Pz = source.Pz
        };
    }
}
