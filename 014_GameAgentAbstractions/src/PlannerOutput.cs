/*
 * Immutable planner result: a required intent and action, optional fallback and wait condition,
 * plus strategies and queries that default to empty arrays.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record PlannerOutput
{
    public MemorizedStrategy[] MemorizedStrategies { get; init; } = [];
    public StrategyReviewRequest? Review { get; init; }
    public string[] Queries { get; init; } = [];

    public required string Intent { get; init; }
    public double Priority { get; init; }
    public required ActionIntent Action { get; init; }
    /// <summary>
    /// Defaults to 20 seconds when an initializer omits it.
    /// </summary>
    public int PlanTtlSeconds { get; init; } = 20;
    public ConditionExpression? WaitFor { get; init; }
    public ActionIntent? Fallback { get; init; }
    public string? ReasonShort { get; init; }
}

public sealed record AgentGoal(string Kind, string Description, double Priority);
