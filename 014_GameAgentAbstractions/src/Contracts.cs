/*
 * Immutable data-only records describing nested condition lists, ordered game events and the trace
 * of one planning decision. Members marked required must be set in the object initializer; the
 * others fall back to null, zero or default(DateTime) when left out. Payload and output fields
 * hold raw JsonElement values, so these types do not fix their shape.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record AllCondition : ConditionExpression
{
    /// <summary>
    /// Each entry is itself a ConditionExpression, so these lists can nest to form a tree of
    /// conditions.
    /// </summary>
    public required IReadOnlyList<ConditionExpression> Conditions { get; init; }
}

public sealed record AnyCondition : ConditionExpression
{
    public required IReadOnlyList<ConditionExpression> Conditions { get; init; }
}

public sealed record EventRecord
{
    public required long Sequence { get; init; }
    public required EventType EventType { get; init; }
    public required int Tick { get; init; }
    public int ActorId { get; init; }
    public string? CorrelationId { get; init; }
    public JsonElement? Payload { get; init; }
}

public sealed record DecisionTrace
{
    public required string TraceId { get; init; }
    public string? PlannerTier { get; init; }
    public string? PromptPackId { get; init; }
    public long SnapshotId { get; init; }
    public string? DecisionSummary { get; init; }
    public JsonElement? OutputJson { get; init; }
    public string? ModelProvider { get; init; }
    public string? Model { get; init; }
    public string? ModelStatus { get; init; }
    public long? ModelLatencyMs { get; init; }
    public int? ModelInputTokens { get; init; }
    public int? ModelOutputTokens { get; init; }
    public string? ModelErrorCode { get; init; }
    public string? FallbackReason { get; init; }
    public bool? ActionAccepted { get; init; }
    public string? ActionRejectionCode { get; init; }
    /// <summary>
    /// Not nullable and not required, so an unset time reads as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime StartedAtUtc { get; init; }
    public DateTime CompletedAtUtc { get; init; }
}
