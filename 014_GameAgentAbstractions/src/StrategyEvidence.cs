/*
 * Immutable positional records that carry strategy reviews, revisions, inspections, combat
 * signals, query answers and administration requests as plain data with value equality.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record StrategyReviewRequest(double IntervalSeconds, double DurationSeconds, string Reason);

public sealed record StrategyRevision(int Revision, MemorizedStrategy[] Strategies, string Reason);

public sealed record StrategyInspection(string StrategyId, int Revision, int Step, string Outcome, string Interruption, IReadOnlyDictionary<string, double?> Facts, string ActionId)
{
    /// <summary>
    /// This property and MatchedTrigger stay null unless set in an object initializer, because they
    /// are not part of the positional constructor.
    /// </summary>
    public string? LastStepOutcome { get; init; }
    public StrategyCondition? MatchedTrigger { get; init; }
}

public sealed record CombatSignal(long Sequence, int Tick, string Kind, int SourceId, int TargetId, float Value);

public sealed record StrategyQueryAnswer(string Query, string Answer);

/// <summary>
/// Revision defaults to null when only four arguments are given.
/// </summary>
public sealed record StrategyAdministrationRequest(string Category, string Target, string Operation, int ExpectedRevision, int? Revision = null);
