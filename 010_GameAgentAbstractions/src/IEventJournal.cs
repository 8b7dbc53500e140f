/*
 * Per-session event log read by sequence number, with a way to drop records that come before a
 * given sequence.
 */
namespace GameAgent.Abstractions;

public interface IEventJournal
{
    void Append(string sessionId, EventRecord record);
    /// <summary>
    /// maxCount defaults to 100 when a caller leaves it out.
    /// </summary>
    IReadOnlyList<EventRecord> Read(string sessionId, long fromSequence, int maxCount = 100);
    long GetLatestSequence(string sessionId);
    void Trim(string sessionId, long beforeSequence);
}
