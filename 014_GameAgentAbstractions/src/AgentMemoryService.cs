/*
 * Applies save, replace, forget and category-clear requests to an agent memory document, and
 * copies chosen entries between documents, each call returning a document and a receipt. Results
 * are built with `with`, never by editing the input. Valid checks every result, so a breach of any
 * limit is reported as capacity_exceeded. Callers send the revision and generation they last saw;
 * a mismatch yields stale_revision.
 */
using System.Security.Cryptography;
using System.Text;
namespace GameAgent.Abstractions;
public static class AgentMemoryOperations
{
    public const int MaxEntries = 256, MaxTextBytes = 4096, MaxDocumentBytes = 65536;
    /// <summary>
    /// Source must be non-null, because the length pattern fails on null. Ids must be unique under
    /// ordinal comparison.
    /// </summary>
    public static bool Valid(AgentMemoryDocument document) => document is not null && document.Revision >= 0 && document.Generation >= 0 && document.OmittedEntries >= 0 &&
        document.Entries is not null && document.Entries.Length <= MaxEntries && document.Entries.All(e => e is not null &&
        e.Id is { Length: > 0 and <= 128 } && e.Source is { Length: <= MaxEntries } && Enum.IsDefined(e.Category) &&
        e.Text is not null && Encoding.UTF8.GetByteCount(e.Text) <= MaxTextBytes && e.Revision >= 0 &&
        (e.EvidenceIds is null || e.EvidenceIds.Length <= MaxEntries && e.EvidenceIds.All(id => id is { Length: > 0 and <= 128 }))) &&
        document.Entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() == document.Entries.Length && Size(document.Entries) <= MaxDocumentBytes;
    /// <summary>
    /// Each entry counts as the UTF-8 bytes of its fields joined by U+001F, with evidence ids and
    /// the expiry as hex UTC ticks or empty, so separators count toward MaxDocumentBytes.
    /// </summary>
    public static int Size(IEnumerable<AgentMemoryEntry> entries) => entries.Sum(e => Encoding.UTF8.GetByteCount(string.Join('\u001f', new[] { e.Id, e.Source, e.Category.ToString(), e.Text, e.Revision.ToString() }.Concat(e.EvidenceIds ?? Array.Empty<string>()).Append(e.ExpiresUtc?.UtcTicks.ToString("x") ?? ""))));
    public static (AgentMemoryDocument document, AgentMemoryReceipt receipt) Apply(AgentMemoryDocument document, AgentMemoryRequest request, DateTimeOffset now)
    {
        // An invalid document is replaced by an empty one, so only ExpectedRevision 0 and
        // ExpectedGeneration 0 then match, and failures return that empty document.
        var current = Valid(document) ? document : new AgentMemoryDocument(0, 0);
        (AgentMemoryDocument, AgentMemoryReceipt) Failure(string reason) => (current, new AgentMemoryReceipt(request.OperationId, false, reason, current.Revision, current.Generation, "session only"));
        if (request.Operation == AgentMemoryOperation.Transfer) return Failure("invalid_request");
        // Every request needs a defined Category, Forget included. TtlSeconds may be null but not
        // zero or negative.
        if (request.OperationId is not { Length: > 0 and <= 128 } || request.ExpectedRevision < 0 || request.ExpectedGeneration < 0 ||
            request.Category is null || !Enum.IsDefined(request.Category.Value) || request.Operation != AgentMemoryOperation.Clear && request.Id is not { Length: > 0 and <= 128 } ||
            request.Operation is AgentMemoryOperation.Save or AgentMemoryOperation.Replace && request.Text is not { Length: > 0 } ||
            request.TtlSeconds <= 0 || request.ExpiresUtc is not null && request.ExpiresUtc <= now || request.Text is not null && Encoding.UTF8.GetByteCount(request.Text) > MaxTextBytes) return Failure("invalid_request");
        if (request.ExpectedRevision != current.Revision || request.ExpectedGeneration != current.Generation) return Failure("stale_revision");
        // Entries expiring at or before now are dropped, so every successful apply also prunes
        // expired entries.
        var retained = current.Entries.Where(e => e.ExpiresUtc is null || e.ExpiresUtc > now).ToArray();
        if (request.Operation is AgentMemoryOperation.Replace or AgentMemoryOperation.Forget && retained.Any(e => e.Id == request.Id && e.Protected)) return Failure("protected_entry");
        // Save removes nothing, and Replace and Forget remove the one id. Any other operation
        // removes the unprotected entries of the category, sparing ids starting with "@native:".
        var removed = request.Operation == AgentMemoryOperation.Save ? new HashSet<string>(StringComparer.Ordinal) :
            request.Operation is AgentMemoryOperation.Replace or AgentMemoryOperation.Forget
                ? request.Id == null ? new() : new() { request.Id }
            : retained.Where(e => !e.Protected && !e.Id.StartsWith("@native:", StringComparison.Ordinal) && e.Category == request.Category).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        var entries = retained.Where(e => !removed.Contains(e.Id)).ToList();
        var revision = current.Revision == long.MaxValue ? -1 : current.Revision + 1;
        if (request.Operation is AgentMemoryOperation.Save or AgentMemoryOperation.Replace)
        {
            // Without a supplied id, Save hashes the new revision, a NUL and the text, keeping 32
            // lowercase hex characters.
            var id = request.Operation == AgentMemoryOperation.Replace ? request.Id! : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(revision + "\u0000" + request.Text!))).ToLowerInvariant()[..32];
            if (request.Id == null && revision < 0) return Failure("revision_exhausted");
            // The default lifetime is 900 seconds, capped at 2,592,000 seconds (30 days). Saving
            // an id already present adds a duplicate, which Valid rejects as capacity_exceeded.
            entries.Add(new(request.Id ?? id, request.Category!.Value, request.Text!, request.Source, revision, request.ExpiresUtc ?? now.AddSeconds(Math.Min(request.TtlSeconds ?? 900, 86400 * 30)), request.EvidenceIds?.Distinct(StringComparer.Ordinal).Take(MaxEntries).ToArray()));
            var ids = entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
            // Entries are ordered newest revision first, with ties broken by ordinal id. Only
            // MaxEntries are kept, so the oldest are dropped.
            entries = entries.OrderByDescending(e => ids.Contains(e.Id)).ThenByDescending(e => e.Revision).ThenBy(e => e.Id, StringComparer.Ordinal).Take(MaxEntries).ToList();
        }
        var generation = current.Generation == long.MaxValue ? -1 : current.Generation + 1; var omitted = (current.OmittedEntries == int.MaxValue ? -1 : current.OmittedEntries + 1);
        if (entries.Count > 0 && (revision < 0 || generation < 0 || omitted < 0)) { revision = current.Revision; generation = current.Generation; omitted = current.OmittedEntries; }
        // A restored revision never equals the incremented one, so any counter overflow with
        // entries left fails as revision_exhausted. With no entries, the -1 values reach Valid and
        // fail as capacity_exceeded.
        if (entries.Count > 0 && (revision < 0 || generation < 0 || omitted < 0 || revision != (current.Revision == long.MaxValue ? -1 : current.Revision + 1)))
            return Failure("revision_exhausted");
        var result = current with { Revision = revision, Generation = generation, Entries = entries.ToArray(), OmittedEntries = omitted };
        return Valid(result) ? (result, new AgentMemoryReceipt(request.OperationId, true, "applied", revision, generation, "session only")) : Failure("capacity_exceeded");
    }
}
public static class AgentMemoryTransfer
{
    /// <summary>
    /// Only the source revision is checked against ExpectedRevision. The destination generation is
    /// kept.
    /// </summary>
    public static (AgentMemoryDocument destination, AgentMemoryReceipt receipt) Apply(AgentMemoryDocument source, AgentMemoryDocument destination, string sourceKey, AgentMemoryRequest request, DateTimeOffset now)
    {
        (AgentMemoryDocument, AgentMemoryReceipt) Failure(string status) => (destination, new(request.OperationId, false, status, destination.Revision, destination.Generation, "session only"));
        if (request.Operation != AgentMemoryOperation.Transfer || request.OperationId is not { Length: > 0 and <= 128 } ||
            !AgentMemoryOperations.Valid(source) || !AgentMemoryOperations.Valid(destination) ||
            sourceKey is not { Length: > 0 and <= 256 } || request.EntryIds is not { Length: > 0 and <= 256 }) return Failure("invalid_request");
        if (destination.Revision == long.MaxValue) return Failure("revision_exhausted");
        if (source.Revision != request.ExpectedRevision) return Failure("stale_revision");
        var selected = source.Entries.Where(e => request.EntryIds.Contains(e.Id, StringComparer.Ordinal) && !e.Protected && (e.ExpiresUtc is null || e.ExpiresUtc > now)).ToArray();
        // Missing, protected or expired ids go unselected, so comparing with the distinct
        // requested count makes the copy all-or-nothing. For example, ["a","a","b"] needs both a
        // and b.
        if (selected.Length != request.EntryIds.Distinct(StringComparer.Ordinal).Count()) return Failure("unavailable_entry");
        var revision = destination.Revision + 1;
        var entries = destination.Entries.ToList();
        foreach (var entry in selected)
        {
            // The id is the 64-character uppercase hex SHA-256 of sourceKey, a NUL and the source
            // id, so transferring the same entry again replaces its earlier copy.
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceKey + "\u0000" + entry.Id)));
            if (entries.Any(e => e.Id == id && e.Protected)) return Failure("protected_entry");
            entries.RemoveAll(e => e.Id == id);
            // The copy keeps text, category and expiry, and takes the new revision and sourceKey.
            // It records the source id as evidence.
            entries.Add(entry with { Id = id, Source = sourceKey, Revision = revision, EvidenceIds = (entry.EvidenceIds ?? Array.Empty<string>()).Append(entry.Id).Distinct(StringComparer.Ordinal).Take(AgentMemoryOperations.MaxEntries).ToArray() });
        }
        var updated = destination with { Revision = revision, Entries = entries.ToArray() };
        // Any failure returns the original destination, since edits went to a copied list.
        return AgentMemoryOperations.Valid(updated) ? (updated, new(request.OperationId, true, "transferred", revision, updated.Generation, "session only")) : Failure("capacity_exceeded");
    }
}
