/*
 * Replaces each clip's Events with a new ordinal dictionary that holds only the entries that pass
 * validation. Names are trimmed. Entries with an empty name, a non-finite time or a time outside
 * 0..1 inclusive are dropped with an error, and a name repeated after trimming keeps its first
 * time with a warning.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

/// <summary>Clip events: trimmed names matched case-sensitively, with normalized 0..1 times inside
/// the clip.</summary>
public static class ClipEventValidator
{
    public static void Validate(
        ElvoLinProject project,
        ICollection<ProjectValidationIssue> issues,
        ICollection<string> autoRepairs)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(issues);
        ArgumentNullException.ThrowIfNull(autoRepairs);

        // Iterates project.Clips directly, so Clips and each clip's Events must already be
        // non-null when this runs.
        foreach ((string clipName, ClipData clip) in project.Clips)
        {
            Dictionary<string, float> normalized = new(StringComparer.Ordinal);
            foreach ((string? rawName, float rawTime) in clip.Events)
            {
                string name = rawName ?? string.Empty;
                string trimmed = name.Trim();
                float time = rawTime;

                // The trim message is recorded whenever a name had surrounding whitespace, even if
                // the event is later dropped for another reason.
                if (!string.Equals(name, trimmed, StringComparison.Ordinal))
                    autoRepairs.Add("Trimmed clip event names.");

                if (trimmed.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "empty_event_name",
                        $"Clip '{clipName}' contains an event with an empty name.",
                        $"$.clips.{clipName}.events",
                        "Give every event a non-empty name."));
                    continue;
                }

                if (float.IsNaN(time) || float.IsInfinity(time))
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "invalid_event_time",
                        $"Clip '{clipName}' event '{trimmed}' has a non-finite time value.",
                        $"$.clips.{clipName}.events.{trimmed}",
                        "Keep event times inside the normalized 0..1 range."));
                    continue;
                }

                // Out-of-range times are dropped, not clamped: 1.2 is removed, while 0 and 1
                // themselves are kept.
                if (time is < 0f or > 1f)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "event_time_out_of_range",
                        $"Clip '{clipName}' event '{trimmed}' is outside the normalized 0..1 range.",
                        $"$.clips.{clipName}.events.{trimmed}",
                        "Keep event times inside the normalized 0..1 range."));
                    continue;
                }

                // Trimming can merge keys: ' hit' and 'hit' both become 'hit', and whichever the
                // enumeration yields first wins.
                if (!normalized.TryAdd(trimmed, time))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "duplicate_event_name",
                        $"Clip '{clipName}' contains duplicate event name '{trimmed}' after normalization. The first value was kept.",
                        $"$.clips.{clipName}.events.{trimmed}",
                        "Keep only one entry for each event name."));
                    autoRepairs.Add("Collapsed duplicate clip event names created by normalization.");
                    continue;
                }
            }

            clip.Events = normalized;
        }
    }
}
