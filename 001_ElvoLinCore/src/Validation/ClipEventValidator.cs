/*
 * Rebuilds each clip's Events as an ordinal map of trimmed names to times. Entries with a blank
 * name, a non-finite time or a time outside 0..1 are dropped with an Error. Names that collide
 * after trimming keep the first entry with a Warning. project.Clips and every clip's Events are
 * dereferenced without null checks, so both must be non-null; ClipNormalizer in this document
 * gives an empty Events map to clips that lack one.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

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

        foreach (var (clipName, clip) in project.Clips)
        {
            var normalizedEvents = new Dictionary<string, float>(StringComparer.Ordinal);

            foreach (var entry in clip.Events)
            {
                var rawName = entry.Key ?? string.Empty;
                var eventName = rawName.Trim();
                var time = entry.Value;

                // This note is recorded whenever the raw name had surrounding whitespace, even if
                // the entry is later dropped for another reason.
                if (!string.Equals(rawName, eventName, StringComparison.Ordinal))
                {
                    autoRepairs.Add("Trimmed clip event names.");
                }

                if (eventName.Length == 0)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "empty_event_name",
                        $"Clip '{clipName}' contains an event with an empty name.",
                        $"$.clips.{clipName}.events",
                        "Give every event a non-empty name."));
                    continue;
                }

                // This test runs before the range check because NaN fails both comparisons there
                // and would otherwise be accepted.
                if (float.IsNaN(time) || float.IsInfinity(time))
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "invalid_event_time",
                        $"Clip '{clipName}' event '{eventName}' has a non-finite time value.",
                        $"$.clips.{clipName}.events.{eventName}",
                        "Keep event times inside the normalized 0..1 range."));
                    continue;
                }

                // Both ends are inclusive, so events at exactly 0 and 1 are kept.
                if (time < 0f || time > 1f)
                {
                    issues.Add(ImportValidationIssueFactory.Error(
                        "event_time_out_of_range",
                        $"Clip '{clipName}' event '{eventName}' is outside the normalized 0..1 range.",
                        $"$.clips.{clipName}.events.{eventName}",
                        "Keep event times inside the normalized 0..1 range."));
                    continue;
                }

                // For example, " hit " at 0.4 followed by "hit" at 0.6 keeps hit = 0.4. Which
                // entry counts as first depends on the source map's enumeration order.
                if (normalizedEvents.ContainsKey(eventName))
                {
                    issues.Add(ImportValidationIssueFactory.Warning(
                        "duplicate_event_name",
                        $"Clip '{clipName}' contains duplicate event name '{eventName}' after normalization. The first value was kept.",
                        $"$.clips.{clipName}.events.{eventName}",
                        "Keep only one entry for each event name."));
                    autoRepairs.Add("Collapsed duplicate clip event names created by normalization.");
                    continue;
                }

                normalizedEvents[eventName] = time;
            }

            clip.Events = normalizedEvents;
        }
    }
}
