/*
 * Read-only view of a companion's identity, traits, recent memory events, current routine period
 * and relationships.
 */
namespace GameAgent.Abstractions;

/// <summary>伙伴运行时对外呈现（只读）。CompanionSimulation 实现。</summary>
public interface ICompanionStateView
{
    CompanionIdentityRecord Identity { get; }

    /// <summary>
    /// maxCount caps how many memory events come back.
    /// </summary>
    IReadOnlyList<CompanionMemoryEvent> MemoryTail(int maxCount);

    IReadOnlyList<string> Traits { get; }

    (string Activity, string Location, int PromiseRemaining) CurrentRoutinePeriod(int currentTick);

    /// <summary>
    /// Each relationship is a tuple with the other actor's id and three double-valued scores.
    /// </summary>
    IReadOnlyList<(int TargetActorId, double Affection, double Trust, double Respect)> Relationships { get; }
}
