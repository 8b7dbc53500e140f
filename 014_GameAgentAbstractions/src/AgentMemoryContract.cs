/*
 * Declares the agent memory vocabulary and the interfaces that use it. The vocabulary covers
 * categories, operations and reset scopes. The lifecycle inspects and applies requests for one key
 * and transfers a request between two keys, and the store reads and writes values by session and
 * then by key.
 */
namespace GameAgent.Abstractions;

public enum AgentMemoryCategory
{
    Working,
    Experience,
    Learned,
    Command,
}

public enum AgentMemoryOperation
{
    Write,
    Compact,
    Transfer,
    Reset,
    Destroy,
    Save,
    Replace,
    Forget,
    Clear,
}

/// <summary>
/// This enum is byte-backed, unlike the two above it. It is not a flags enum, so All is a separate
/// mode with value 4, not a union of the other scopes.
/// </summary>
public enum AgentMemoryResetMode : byte
{
    Working,
    Learned,
    Relationships,
    Directives,
    All,
}

/// <summary>Sidecar-owned memory lifecycle. Model output cannot select trusted behavior.</summary>
public interface IAgentMemoryLifecycle
{
    AgentMemoryDocument Inspect(string key);
    AgentMemoryReceipt Apply(
        string key,
        AgentMemoryRequest request,
        DateTimeOffset now,
        bool destructiveAuthorized = false);
    AgentMemoryReceipt Transfer(
        string sourceKey,
        string destinationKey,
        AgentMemoryRequest request,
        DateTimeOffset now);
}

public interface IAgentMemoryStore
{
    void Write(string sessionId, string key, string value);
    string? Read(string sessionId, string key);
    IReadOnlyDictionary<string, string> ReadAll(string sessionId);
    /// <summary>
    /// Clear takes only a session id, so it reaches every key of that session at once.
    /// </summary>
    void Clear(string sessionId);
}

public interface IIdentityAgentMemoryStore
{
    void RegisterIdentity(string key);
}
