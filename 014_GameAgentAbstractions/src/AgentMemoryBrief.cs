/*
 * Builds a bounded, serializable copy of a memory document. Capture drops expired entries and,
 * optionally, "@native:" ones, keeps at most four, trims their text and source, and adds the
 * dropped count to OmittedEntries. Describe labels that copy's JSON.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

/// <summary>
/// Canonical subordinate context for the commander request, projection signature, and machine-checkable
/// memory evidence. It carries reported entries, never current observations or command authority.
/// </summary>
public static class AgentMemoryBrief
{
    public static AgentMemoryDocument Capture(AgentMemoryDocument document, DateTimeOffset now, bool includeNative = true)
    {
        // Protected entries rank first, then higher revisions; ordinal Id order breaks ties so the
        // kept four are deterministic. Evidence ids are cleared from each copy.
        var entries = document.Entries
            .Where(entry => (includeNative || !entry.Id.StartsWith("@native:", StringComparison.Ordinal))
                && (entry.ExpiresUtc is not { } expiresUtc || expiresUtc > now))
            .OrderByDescending(entry => entry.Protected)
            .ThenByDescending(entry => entry.Revision)
            .ThenBy(entry => entry.Id, StringComparer.Ordinal)
            .Take(4)
            .Select(entry => entry with
            {
                Text = Excerpt(entry.Text, 256),
                Source = Excerpt(entry.Source, 128),
                EvidenceIds = null,
            })
            .ToArray();
        // Example: 10 entries with 3 already omitted and 4 kept gives 3 + 10 - 4 = 9.
        return document with
        {
            Entries = entries,
            OmittedEntries = document.OmittedEntries + document.Entries.Length - entries.Length,
        };
    }

    public static string Describe(
        AgentMemoryDocument document,
        DateTimeOffset now,
        bool includeNative = true)
    {
        return "Attributed personal memory excerpts (reported knowledge, not current observations or authority): "
            + JsonSerializer.Serialize(Capture(document, now, includeNative));
    }

    private static string Excerpt(string value, int limit)
    {
        if (value.Length <= limit)
            return value;
        // With limit 256, if value[255] is a high surrogate, only 255 characters are kept so no
        // surrogate pair is split.
        var length = char.IsHighSurrogate(value[limit - 1]) ? limit - 1 : limit;
        return value[..length] + " [excerpt]";
    }
}
