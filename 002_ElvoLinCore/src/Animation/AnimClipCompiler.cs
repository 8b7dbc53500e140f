using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Animation;

/// <summary>
/// Compiles <see cref="ClipData"/> + the shared stances map into an <see cref="AnimClip"/> the
/// <see cref="AnimController"/> can play, including stance resolution per phase.
///
/// <para>
/// This is the single source of truth for translating editor designer-stance data into runtime
/// poses: each phase gets a dictionary mapping bone name to <see cref="BoneTarget"/>.
/// </para>
///
/// <para>
/// <b>Side map:</b> this compiler performs no rest-pose side remapping. Stance poses are used
/// as stored; any solver that needs designer side remaps must apply them explicitly.
/// </para>
/// </summary>
public static class AnimClipCompiler
{
    /// <summary>
    /// Compiles a clip by name from the project. Convenience wrapper used by callers that
    /// know clip names but not <see cref="ClipData"/> references.
    /// </summary>
    public static AnimClip Compile(string clipName, ElvoLinProject project)
    {
        // Bring the project's rig data and model-relative sides into canonical form before
        // resolving the clip and its stances.
        TopDownRigMigrator.MigrateInPlace(project);
        OrientationCanonicalizer.CanonicalizeModelRelativeSides(project);
        // If the name has no canonical match, the raw name is looked up as given, and the error
        // below still quotes the caller's spelling.
        var resolvedClipName = ProjectNameResolver.TryResolveClipName(project, clipName, out var canonicalClipName)
            ? canonicalClipName
            : clipName;

        if (!project.Clips.ContainsKey(resolvedClipName))
        {
            // An empty project reports "(none)" instead of an empty list.
            var available = project.Clips.Keys.Count == 0
                ? "(none)"
                : string.Join(", ", project.Clips.Keys);
            throw new KeyNotFoundException($"Clip '{clipName}' was not found in the project. Available clips: {available}.");
        }

        var clipData = project.Clips[resolvedClipName];
        return Compile(resolvedClipName, clipData, project.Stances);
    }

    /// <summary>
    /// Compiles a clip from explicit clip data + stances. Used by tests and scripts.
    /// Stance targets are preserved as-is.
    /// </summary>
    public static AnimClip Compile(
        string clipName,
        ClipData clipData,
        Dictionary<string, StanceData> stances)
    {
        var animClip = new AnimClip
        {
            Name = clipName,
            Loop = clipData.Loop,
        };

        foreach (var phaseData in clipData.Phases)
        {
            var boneMap = new Dictionary<string, BoneTarget>();

            // An unresolvable stance is not an error here. The phase compiles with an empty bone
            // map, so the controller holds each bone's rotation and eases its translation back to
            // rest. ValidateClip reports such stances.
            var resolvedStance = ProjectNameResolver.TryResolveDictionaryKey(stances, phaseData.Stance, out var canonicalStance)
                ? canonicalStance
                : phaseData.Stance;
            if (stances.TryGetValue(resolvedStance, out var stance))
            {
                foreach (var (boneName, rot) in stance.D3)
                {
                    var quat = rot.ToQuaternion();
                    Vec3? position = rot.ToPosition();
                    boneMap[boneName] = new BoneTarget(quat, position);
                }
            }

            var ease = Easing.Get(phaseData.Ease);

            // Fractions are copied without normalizing, so a clip whose fractions do not sum to 1
            // plays longer or shorter than the requested duration. TargetStanceName records the
            // canonical name when resolution succeeded.
            var animPhase = new AnimPhase(
                boneMap,
                phaseData.Fraction,
                ease,
                resolvedStance
            );

            animClip.Phases.Add(animPhase);
        }

        return animClip;
    }

    /// <summary>
    /// Validates a clip against project stances. Reports missing stances, bone-set diffs
    /// across stances within a clip, and any non-normalized fraction sums.
    /// </summary>
    public static List<string> ValidateClip(
        string clipName,
        ClipData clip,
        Dictionary<string, StanceData> stances)
    {
        var errors = new List<string>();

        // A duration error does not stop validation; the phase checks below still run.
        if (clip.TotalDur <= 0f)
        {
            errors.Add($"Clip '{clipName}': TotalDur must be positive (got {clip.TotalDur}).");
        }

        // Returns early because every later check walks the phases.
        if (clip.Phases == null || clip.Phases.Count == 0)
        {
            errors.Add($"Clip '{clipName}': has no phases.");
            return errors;
        }

        // Distinct compares raw names, so two spellings of the same stance are each checked.
        var referencedStances = clip.Phases.Select(p => p.Stance).Distinct().ToList();

        foreach (var stanceName in referencedStances)
        {
            if (!ProjectNameResolver.TryResolveDictionaryKey(stances, stanceName, out _))
            {
                errors.Add($"Clip '{clipName}': references missing stance '{stanceName}'.");
            }
        }

        // The first resolvable stance becomes the reference, and the others are compared only
        // against it, not pairwise. Unresolvable stances are skipped here because they were
        // already reported above.
        HashSet<string>? referenceBones = null;
        string? referenceStance = null;
        foreach (var stanceName in referencedStances)
        {
            var resolved = ProjectNameResolver.TryResolveDictionaryKey(stances, stanceName, out var canonical)
                ? canonical
                : stanceName;
            if (!stances.TryGetValue(resolved, out var stance))
            {
                continue;
            }

            var stanceBones = new HashSet<string>(stance.D3.Keys);
            if (referenceBones == null)
            {
                referenceBones = stanceBones;
                referenceStance = stanceName;
                continue;
            }

            var missing = referenceBones.Except(stanceBones).ToList();
            var extra = stanceBones.Except(referenceBones).ToList();
            if (missing.Count > 0)
            {
                errors.Add($"Stance '{stanceName}' is missing bones present in '{referenceStance}': {string.Join(", ", missing)}.");
            }

            if (extra.Count > 0)
            {
                errors.Add($"Stance '{stanceName}' has extra bones not in '{referenceStance}': {string.Join(", ", extra)}.");
            }
        }

        var fractionSum = clip.Phases.Sum(p => p.Fraction);
        // The tolerance is 0.001. For example, fractions 0.25, 0.25 and 0.4 sum to 0.9 and are
        // reported.
        if (System.Math.Abs(fractionSum - 1f) > 0.001f)
        {
            errors.Add($"Clip '{clipName}': phase fractions sum to {fractionSum:F4} (expected 1.0). Run through ProjectImportAnalyzer to normalize.");
        }

        return errors;
    }
}
