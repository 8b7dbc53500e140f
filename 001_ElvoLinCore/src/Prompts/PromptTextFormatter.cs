/*
 * Small formatting helpers that turn project data into short summary strings for prompts: name
 * lists, durations, event times and a single parent-to-child bone chain.
 */
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Prompts;

internal static class PromptTextFormatter
{
    public static string FormatNames(IEnumerable<string> values, int limit)
    {
        var list = values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (list.Count == 0)
            return "none";

        // For example, five names with limit 3 give "a, b, c +2 more".
        return list.Count <= limit
            ? string.Join(", ", list)
            : $"{string.Join(", ", list.Take(limit))} +{list.Count - limit} more";
    }

    /// <summary>
    /// Values of ten seconds and over show one decimal, shorter ones up to three: 12.345 gives
    /// "12.3s" and 0.5 gives "0.5s". The interpolation uses the current culture's decimal
    /// separator.
    /// </summary>
    public static string FormatDuration(float value) => value >= 10f ? $"{value:0.0}s" : $"{value:0.###}s";

    public static string FormatEventSummary(IReadOnlyDictionary<string, float> events)
    {
        if (events.Count == 0)
            return "none";

        // Events are listed earliest first, with ties broken by ordinal key. Only the first six
        // are shown, with no count of the rest.
        return string.Join(", ", events
            .OrderBy(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(6)
            .Select(pair => $"{pair.Key}={pair.Value:0.###}"));
    }

    public static string BuildPrimaryChain(IReadOnlyList<BoneDefinition> bones)
    {
        if (bones.Count == 0)
            return string.Empty;

        var childrenByParent = new Dictionary<string, List<BoneDefinition>>(StringComparer.Ordinal);
        foreach (var bone in bones)
        {
            var parentKey = string.IsNullOrWhiteSpace(bone.Parent) ? "__root__" : bone.Parent;
            if (!childrenByParent.TryGetValue(parentKey, out var children))
            {
                children = [];
                childrenByParent[parentKey] = children;
            }

            children.Add(bone);
        }

        var chain = new List<string>();
        // The walk starts at the first parentless bone in list order, or at bones[0] when every
        // bone names a parent.
        var current = childrenByParent.TryGetValue("__root__", out var roots)
            ? roots.FirstOrDefault()
            : bones[0];

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the first child is followed at each step. The walk stops at a missing name, at a
        // name already seen ignoring case (which ends cycles), or after eight bones.
        while (current is not null && !string.IsNullOrWhiteSpace(current.Name) && seen.Add(current.Name) && chain.Count < 8)
        {
            chain.Add(current.Name);
            current = childrenByParent.TryGetValue(current.Name, out var next) ? next.FirstOrDefault() : null;
        }

        return string.Join(" > ", chain);
    }
}
