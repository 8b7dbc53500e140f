/*
 * Immutable record of one requested game action: its kind, optional JSON arguments, the snapshot
 * it was based on, and optional plan and idempotency keys.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record ActionIntent
{
    public string ConversationKey { get; init; }
    public long ConversationGeneration { get; init; }
    public required string ActionId { get; init; }
    public required string Kind { get; init; }
    public JsonElement? Args { get; init; }
    public long BasedOnSnapshotId { get; init; }
    public string? PlanId { get; init; }
    public string? IdempotencyKey { get; init; }
}
