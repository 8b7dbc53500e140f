/*
 * Rebuilds project.Clips keyed by trimmed, case-sensitive names, keeping the first of colliding
 * clips, and repairs each clip object in place. Invalid durations become 1 second, and non-finite
 * attack-phase values become 0. Each phase gets a trimmed stance and a default ease, and its
 * stance is checked against the project's stance names without regard to case. Bad fractions are
 * set to 1 before all fractions are rescaled to sum to 1. A clip with no phases is kept with an
 * Error; project.Stances is dereferenced and must be non-null.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

internal static class ClipNormalizer
{
    public static void Normalize(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        // Stance names are read once, before any clip is handled. Matching ignores case, so a
        // phase naming "Idle" matches a stance "idle", though the phase text is not rewritten to
        // that casing.
        var existingStances = project.Stances.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var clips = new Dictionary<string, ClipData>(StringComparer.Ordinal);
        foreach (var entry in project.Clips ?? new Dictionary<string, ClipData>())
        {
            var clipName = entry.Key?.Trim() ?? string.Empty;
            if (clipName.Length == 0)
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "empty_clip_name",
                    "A clip with an empty name was ignored.",
                    "$.clips",
                    "Give every clip a unique name."));
                continue;
            }

            if (clips.ContainsKey(clipName))
            {
                issues.Add(ImportValidationIssueFactory.Warning(
                    "duplicate_clip_name",
                    $"Clip '{clipName}' was defined more than once. The first definition was kept.",
                    $"$.clips.{clipName}",
                    "Give every clip a unique name."));
                autoRepairs.Add("Collapsed duplicate clip definitions.");
                continue;
            }

            var clip = entry.Value ?? new ClipData();
            clip.Phases ??= new List<PhaseData>();
            clip.Events ??= new Dictionary<string, float>();

            // Zero, negative, NaN and infinite durations all fall back to exactly 1 second.
            if (!float.IsFinite(clip.TotalDur) || clip.TotalDur <= 0f)
            {
                clip.TotalDur = 1f;
                issues.Add(ImportValidationIssueFactory.Warning(
                    "clip_duration_reset",
                    $"Clip '{clipName}' had a non-positive or non-finite duration and was reset to 1 second.",
                    $"$.clips.{clipName}.totalDur",
                    "Use a positive duration for every clip."));
                autoRepairs.Add("Reset non-positive or non-finite clip durations to 1 second.");
            }

            // This runs before the empty-phase check, so a clip without phases still gets its
            // attack metadata repaired.
            NormalizeAttackPhases(clipName, clip, issues, autoRepairs);

            if (clip.Phases.Count == 0)
            {
                issues.Add(ImportValidationIssueFactory.Error(
                    "clip_has_no_phases",
                    $"Clip '{clipName}' does not contain any phases.",
                    $"$.clips.{clipName}.phases",
                    "Add at least one phase before importing."));
                clips[clipName] = clip;
                continue;
            }

            var normalizedPhases = new List<PhaseData>();
            var fractionTotal = 0f;

            foreach (var source in clip.Phases)
            {
                // A null phase becomes a new PhaseData with an empty stance, which then draws the
                // missing-stance Error.
                var phase = source ?? new PhaseData();
                phase.Stance = phase.Stance?.Trim() ?? string.Empty;
                // The ease is only defaulted and trimmed here; it is not checked against the
                // canonical ease names.
                phase.Ease = string.IsNullOrWhiteSpace(phase.Ease) ? "linear" : phase.Ease.Trim();

                // Phases with missing or unknown stances raise an Error but are still kept in the
                // clip.
                if (phase.Stance.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "phase_missing_stance",
                        $"Clip '{clipName}' contains a phase without a stance reference.",
                        $"$.clips.{clipName}.phases",
                        "Assign a stance name to every phase."));
                }
                else if (!existingStances.Contains(phase.Stance))
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "missing_phase_stance",
                        $"Clip '{clipName}' references missing stance '{phase.Stance}'.",
                        $"$.clips.{clipName}.phases",
                        "Import the missing stance or update the phase reference."));
                }

                // A bad fraction is set to 1 and then rescaled with the rest. For example, [0.5,
                // 0, 0.5] becomes [0.5, 1, 0.5], which totals 2 and normalizes to [0.25, 0.5,
                // 0.25].
                if (!float.IsFinite(phase.Fraction) || phase.Fraction <= 0f)
                {
                    phase.Fraction = 1f;
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "phase_fraction_reset",
                        $"Clip '{clipName}' had a phase with a non-positive or non-finite fraction. The phase was reset before normalization.",
                        $"$.clips.{clipName}.phases",
                        "Use positive phase fractions that sum to 1."));
                    autoRepairs.Add("Reset non-positive or non-finite phase fractions before normalization.");
                }

                fractionTotal += phase.Fraction;
                normalizedPhases.Add(phase);
            }

            // A total within 0.001 of 1 is left alone, so 1.0005 stays unscaled; only larger drift
            // triggers the rescale and its warning.
            if (Math.Abs(fractionTotal - 1f) > 0.001f && fractionTotal > 0f)
            {
                foreach (var phase in normalizedPhases)
                {
                    phase.Fraction /= fractionTotal;
                }

                issues.Add(ImportValidationIssueFactory.Warning(
                    "phase_fractions_normalized",
                    $"Clip '{clipName}' phase fractions did not sum to 1.0 and were normalized automatically.",
                    $"$.clips.{clipName}.phases",
                    "Keep phase fractions normalized in exported JSON."));
                autoRepairs.Add("Normalized clip phase fractions to sum to 1.");
            }

            clip.Phases = normalizedPhases;
            clips[clipName] = clip;
        }

        project.Clips = clips;
    }

    /// <summary>
    /// Each of the four fractions is zeroed only if it is NaN or infinite; finite values outside
    /// 0..1 are not clamped. One warning is raised per clip, however many values were reset.
    /// </summary>
    private static void NormalizeAttackPhases(
        string clipName,
        ClipData clip,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        if (clip.AttackPhases is null)
        {
            return;
        }

        var resetInvalidValues = false;

        if (!float.IsFinite(clip.AttackPhases.WindupFraction))
        {
            clip.AttackPhases.WindupFraction = 0f;
            resetInvalidValues = true;
        }

        if (!float.IsFinite(clip.AttackPhases.StrikeFraction))
        {
            clip.AttackPhases.StrikeFraction = 0f;
            resetInvalidValues = true;
        }

        if (!float.IsFinite(clip.AttackPhases.RecoveryFraction))
        {
            clip.AttackPhases.RecoveryFraction = 0f;
            resetInvalidValues = true;
        }

        if (!float.IsFinite(clip.AttackPhases.HitFraction))
        {
            clip.AttackPhases.HitFraction = 0f;
            resetInvalidValues = true;
        }

        if (!resetInvalidValues)
        {
            return;
        }

        issues.Add(ImportValidationIssueFactory.Warning(
            "invalid_attack_phase_value",
            $"Clip '{clipName}' had non-finite attack phase metadata and invalid values were reset to 0.",
            $"$.clips.{clipName}.attackPhases",
            "Use finite normalized fractions for attack phase metadata."));
        autoRepairs.Add("Reset non-finite attack phase metadata values to 0.");
    }
}
