namespace GameAgent.Abstractions;

public sealed record AgentMemoryEntry(string Id, AgentMemoryCategory Category, string Text, string Source, long Revision, DateTimeOffset? ExpiresUtc = null, string[]? EvidenceIds = null, bool Protected = false);

public sealed record AgentMemoryDocument(long Revision = 0, long Generation = 0)
{
    public int OmittedEntries { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a document created without entries has an empty list rather
    /// than null.
    /// </summary>
    public AgentMemoryEntry[] Entries { get; init; } = Array.Empty<AgentMemoryEntry>();
}

public sealed record AgentMemoryRequest(string OperationId, AgentMemoryOperation Operation, long ExpectedRevision, AgentMemoryCategory? Category = AgentMemoryCategory.Working, string Id = "", string Text = "", string[]? EntryIds = null, DateTimeOffset? ExpiresUtc = null)
{
    /// <summary>
    /// The generation the caller last saw; <see cref="AgentMemoryOperations"/> refuses a request
    /// whose revision or generation is stale.
    /// </summary>
    public long ExpectedGeneration { get; init; }
    public string Source { get; init; } = "";
    /// <summary>
    /// Null takes the default lifetime of a saved entry.
    /// </summary>
    public int? TtlSeconds { get; init; }
    public string[]? EvidenceIds { get; init; }
}

/// <summary>
/// Durability reads "session only" unless the creator passes another value.
/// </summary>
public sealed record AgentMemoryReceipt(string OperationId, bool Accepted, string Status, long Revision, long Generation, string Durability = "session only");
