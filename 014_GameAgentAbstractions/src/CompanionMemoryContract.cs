/*
 * Byte-backed companion memory event types, plus a read-only view of a companion's identity,
 * traits, recent memory, routine period and relationships.
 */
namespace GameAgent.Abstractions;

public enum CompanionMemoryEventType : byte
{
    Helped = 1,
    Harmed = 2,
    GiftReceived = 3,
    PromiseMade = 4,
    SharedVictory = 5,
    /// <summary>
    /// Reflection sits at 100, apart from the types numbered 1 to 5. No member has value 0, so a
    /// default value matches none of them.
    /// </summary>
    Reflection = 100,
}

public interface ICompanionStateView
{
    CompanionIdentityRecord Identity { get; }
    IReadOnlyList<CompanionMemoryEvent> MemoryTail(int maxCount);
    IReadOnlyList<string> Traits { get; }
    (string ActivityCue, string RoutineState, int Index) CurrentRoutinePeriod(int currentTick);
    IReadOnlyList<(int OtherActorId, double Trust, double Memory, double Bond)> Relationships { get; }
}
