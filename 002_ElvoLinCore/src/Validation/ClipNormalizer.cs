/*
 * Rebuilds project.Clips into a new ordinal dictionary keyed by trimmed clip name, keeping the
 * first clip for each name and giving a null clip, phase list or event map an empty value. Each
 * clip gets a positive finite duration, finite attack-phase metadata and a rebuilt phase list. In
 * that list, stances are trimmed and checked against project.Stances, eases default to linear, and
 * fractions are made positive and then rescaled to sum to 1. Stance problems and an empty phase
 * list are errors, but the clip is kept either way.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

using Math = System.Math;

internal static class ClipNormalizer
{
    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        // Case-insensitive, so a phase stance 'Idle' matches a stance keyed 'idle', and the phase
        // keeps its own spelling.
        HashSet<string> stanceNames = project.Stances.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ClipData> normalizedClips = new(StringComparer.Ordinal);

        foreach (KeyValuePair<string, ClipData> entry in project.Clips ?? new Dictionary<string, ClipData>())
        {
            var key = entry.Key;
            var value = entry.Value;
            string trimmedName = key?.Trim() ?? string.Empty;
            if (trimmedName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_clip_name",
                    "A clip with an empty name was ignored.",
                    "$.clips",
                    "Give every clip a unique name."));
                continue;
            }

            if (normalizedClips.ContainsKey(trimmedName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_clip_name",
                    $"Clip '{trimmedName}' was defined more than once. The first definition was kept.",
                    $"$.clips.{trimmedName}",
                    "Give every clip a unique name."));
                autoRepairs.Add("Collapsed duplicate clip definitions.");
                continue;
            }

            // The input clip object is reused and changed in place. Events is only made non-null
            // here, and its entries are not inspected.
            ClipData clipOrFallback = value ?? new ClipData();
            clipOrFallback.Phases ??= new List<PhaseData>();
            clipOrFallback.Events ??= new Dictionary<string, float>();

            // Catches NaN, infinities, 0 and negatives alike. For example, a totalDur of -2
            // becomes 1.
            if (!float.IsFinite(clipOrFallback.TotalDur) || clipOrFallback.TotalDur <= 0f)
            {
                clipOrFallback.TotalDur = 1f;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "clip_duration_reset",
                    $"Clip '{trimmedName}' had a non-positive or non-finite duration and was reset to 1 second.",
                    $"$.clips.{trimmedName}.totalDur",
                    "Use a positive duration for every clip."));
                autoRepairs.Add("Reset non-positive or non-finite clip durations to 1 second.");
            }

            // Attack metadata is cleaned up before the phase check, so it is repaired even on
            // clips that end up with no phases.
            NormalizeAttackPhases(trimmedName, clipOrFallback, issues, autoRepairs);

            if (clipOrFallback.Phases.Count == 0)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "clip_has_no_phases",
                    $"Clip '{trimmedName}' does not contain any phases.",
                    $"$.clips.{trimmedName}.phases",
                    "Add at least one phase before importing."));
                // A clip with no phases is still stored and skips the fraction pass below.
                normalizedClips[trimmedName] = clipOrFallback;
                continue;
            }

            List<PhaseData> normalizedPhases = [];
            float phaseFractionSum = 0f;

            foreach (PhaseData phaseOrFallback in clipOrFallback.Phases)
            {
                // A null phase becomes a new PhaseData that goes through the same checks as the
                // others.
                PhaseData phase = phaseOrFallback ?? new PhaseData();
                phase.Stance = phase.Stance?.Trim() ?? string.Empty;
                // A blank ease becomes 'linear', and other ease names are trimmed but not checked
                // against CanonicalEaseNames here.
                phase.Ease = string.IsNullOrWhiteSpace(phase.Ease)
                    ? "linear"
                    : phase.Ease.Trim();

                // Stance errors do not remove the phase, which is still added to the rebuilt list
                // below.
                if (phase.Stance.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "phase_missing_stance",
                        $"Clip '{trimmedName}' contains a phase without a stance reference.",
                        $"$.clips.{trimmedName}.phases",
                        "Assign a stance name to every phase."));
                }
                else if (!stanceNames.Contains(phase.Stance))
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "missing_phase_stance",
                        $"Clip '{trimmedName}' references missing stance '{phase.Stance}'.",
                        $"$.clips.{trimmedName}.phases",
                        "Import the missing stance or update the phase reference."));
                }

                // A non-positive or non-finite fraction is set to 1 before summing, so it gets a
                // full share in the rescale.
                if (!float.IsFinite(phase.Fraction) || phase.Fraction <= 0f)
                {
                    phase.Fraction = 1f;
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "phase_fraction_reset",
                        $"Clip '{trimmedName}' had a phase with a non-positive or non-finite fraction. The phase was reset before normalization.",
                        $"$.clips.{trimmedName}.phases",
                        "Use positive phase fractions that sum to 1."));
                    autoRepairs.Add("Reset non-positive or non-finite phase fractions before normalization.");
                }

                phaseFractionSum += phase.Fraction;
                normalizedPhases.Add(phase);
            }

            // Rescales only when the sum is off by more than 0.001. For example, fractions 0.5,
            // 0.5 and 0 become 0.5, 0.5 and 1 (sum 2), and end as 0.25, 0.25 and 0.5.
            if (Math.Abs(phaseFractionSum - 1f) > 0.001f && phaseFractionSum > 0f)
            {
                foreach (PhaseData phase in normalizedPhases)
                {
                    phase.Fraction /= phaseFractionSum;
                }

                issues.Add(ImportValidationIssueFactory.Warning(
                    "phase_fractions_normalized",
                    $"Clip '{trimmedName}' phase fractions did not sum to 1.0 and were normalized automatically.",
                    $"$.clips.{trimmedName}.phases",
                    "Keep phase fractions normalized in exported JSON."));
                autoRepairs.Add("Normalized clip phase fractions to sum to 1.");
            }

            clipOrFallback.Phases = normalizedPhases;
            normalizedClips[trimmedName] = clipOrFallback;
        }

        project.Clips = normalizedClips;
    }

    /// <summary>
    /// Resets each non-finite attack fraction to 0 and reports one warning for the clip, however
    /// many fields changed. Finite values outside 0..1 are left as they are.
    /// </summary>
    private static void NormalizeAttackPhases(
        string clipName,
        ClipData clip,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        if (clip.AttackPhases is null)
            return;

        bool changed = false;

        if (!float.IsFinite(clip.AttackPhases.WindupFraction))
        {
            clip.AttackPhases.WindupFraction = 0f;
            changed = true;
        }

        if (!float.IsFinite(clip.AttackPhases.StrikeFraction))
        {
            clip.AttackPhases.StrikeFraction = 0f;
            changed = true;
        }

        if (!float.IsFinite(clip.AttackPhases.RecoveryFraction))
        {
            clip.AttackPhases.RecoveryFraction = 0f;
            changed = true;
        }

        if (!float.IsFinite(clip.AttackPhases.HitFraction))
        {
            clip.AttackPhases.HitFraction = 0f;
            changed = true;
        }

        if (!changed)
            return;

        issues.Add(ImportValidationIssueFactory.Warning(
            "invalid_attack_phase_value",
            $"Clip '{clipName}' had non-finite attack phase metadata and invalid values were reset to 0.",
            $"$.clips.{clipName}.attackPhases",
            "Use finite normalized fractions for attack phase metadata."));
        autoRepairs.Add("Reset non-finite attack phase metadata values to 0.");
    }
}
