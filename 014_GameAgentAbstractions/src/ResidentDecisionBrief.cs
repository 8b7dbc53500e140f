/*
 * Defines immutable records for a resident decision: a stamp naming actor, generation, control
 * owner, scene epoch, goal and expiry, and a brief pairing that stamp with persona, activity,
 * situation, strategy, options and evidence.
 */
namespace GameAgent.Abstractions;

public sealed record ResidentDecisionStamp(
    string Key,
    int ActorId,
    long Generation,
    string ControlOwner,
    int SceneEpoch,
    string GoalId,
    DateTimeOffset ValidUntilUtc)
{
    /// <summary>
    /// These init-only values join record equality alongside the positional ones, so stamps that
    /// differ only in a revision compare unequal.
    /// </summary>
    public int MemorizedRevision { get; init; }
    public long PackRevision { get; init; }
    public string ContentHash { get; init; }
    public long? RuleRevision { get; init; }
    public int StrategyRevision { get; init; }
    public DateTimeOffset? ContextExpiresUtc { get; init; }
}

public sealed record ResidentDecisionBrief(
    ResidentDecisionStamp Stamp,
    ResidentDecisionKind Kind,
    string Persona,
    ResidentActivity Activity,
    string Situation,
    CombatStrategy Strategy,
    IReadOnlyList<ResidentActivity> AvailableActivities,
    IReadOnlyList<ResidentExperience> Evidence)
{
    public Observation? CombatContext { get; init; }
    public StrategyInspection? StrategyState { get; init; }
    public IReadOnlyList<StrategyQueryAnswer> QueryAnswers { get; init; }
    public int Version { get; init; } = 1;
    public bool? HumanNearby { get; init; }
}
