/*
 * Immutable record tying an expectation to an owning session and actor, with tick timing, status,
 * optional condition and expiry policy.
 */
namespace GameAgent.Abstractions;

public sealed record GameplayExpectation
{
    public required string ExpectationId { get; init; }
    public required string OwnerSessionId { get; init; }
    public int OwnerActorId { get; init; }
    public required string Kind { get; init; }
    public ConditionExpression? Condition { get; init; }
    public int CreatedAtTick { get; init; }
    public int? DeadlineTick { get; init; }
    public ExpectationStatus Status { get; init; }
    public ExpirePolicy OnExpirePolicy { get; init; }
}
