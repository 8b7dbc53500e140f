/*
 * String key-value storage partitioned by session id, with reads and writes of single keys, a read
 * of all keys, and clearing a whole session.
 */
namespace GameAgent.Abstractions;

public interface IAgentMemoryStore
{
    void Write(string sessionId, string key, string value);
    /// <summary>
    /// Returns a nullable string, so an implementation can report an absent key as null.
    /// </summary>
    string? Read(string sessionId, string key);
    IReadOnlyDictionary<string, string> ReadAll(string sessionId);
    void Clear(string sessionId);
}
