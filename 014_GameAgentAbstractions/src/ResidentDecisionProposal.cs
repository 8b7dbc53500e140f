/*
 * Holds a proposed resident decision as an immutable record: chosen activity, strategy and reason,
 * plus optional memorized strategies, review request and queries.
 */
namespace GameAgent.Abstractions;

public sealed record ResidentDecisionProposal(
    ResidentActivity Activity,
    CombatStrategy Strategy,
    string Reason)
{
    public MemorizedStrategy[] MemorizedStrategies { get; init; }
    public StrategyReviewRequest? Review { get; init; }
    public string[] Queries { get; init; }
}
