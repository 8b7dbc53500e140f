/*
 * Resolves a typed recipient name against a set of ConversationRecipient values. Normalize folds
 * the query and each candidate name to one canonical form. Match prefers exact equality after
 * normalizing, and only when none exists falls back to edit distance, with a tolerance that grows
 * with query length. Every candidate tied at the best distance is returned, so callers must handle
 * more than one result.
 */
using System.Text;

namespace GameAgent.Abstractions;

public static class ConversationNames
{
    /// <summary>
    /// Applies NFKC, trims, drops leading '@', collapses whitespace runs to one space (a null
    /// separator splits on whitespace), then upper-cases; e.g. "  @ bob   smith " becomes "BOB
    /// SMITH". Null input yields an empty string.
    /// </summary>
    public static string Normalize(string value) =>
        string.Join(' ', (value ?? "").Normalize(NormalizationForm.FormKC).Trim().TrimStart('@').Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    public static IReadOnlyList<ConversationRecipient> Match(string query, IEnumerable<ConversationRecipient> recipients)
    {
        var name = Normalize(query);
        if (name.Length == 0)
        {
            return Array.Empty<ConversationRecipient>();
        }

        var all = recipients.ToArray();
        var exact = all.Where(r => Normalize(r.Name) == name).ToArray();
        if (exact.Length > 0)
        {
            return exact;
        }

        // Queries of up to 6 normalized characters allow one edit and longer ones two; e.g. "BOB"
        // accepts "ROB" (1) but not "RON" (2).
        var limit = name.Length <= 6 ? 1 : 2;
        var ranked = all
            .Select(recipient => (recipient, distance: Distance(name, Normalize(recipient.Name))))
            .Where(r => r.distance <= limit)
            .OrderBy(r => r.distance)
            .ToArray();
        return ranked.Length == 0
            ? Array.Empty<ConversationRecipient>()
            : ranked.Where(r => r.distance == ranked[0].distance).Select(r => r.recipient).ToArray();
    }

    private static int Distance(string a, string b)
    {
        // Names over 80 characters get int.MaxValue, so they never pass the limit in Match.
        if (a.Length > 80 || b.Length > 80)
        {
            return int.MaxValue;
        }

        // Single-row Levenshtein: row[j] is the distance between the first i characters of a and
        // the first j of b, while diagonal keeps the previous row's value at j-1.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var next = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = next;
            }
        }

        return row[b.Length];
    }
}
