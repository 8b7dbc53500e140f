/*
 * An immutable snapshot of one resident's state, with identity, activity, experiences and
 * conclusions passed to the constructor and further fields set through an object initializer.
 */
namespace GameAgent.Abstractions;

/// <summary>
/// Record equality compares the list and dictionary members by reference, so two snapshots whose
/// collections hold equal contents in separate instances are unequal.
/// </summary>
public sealed record ResidentInspection(
    string Key,
    string Handle,
    string Name,
    int ActorId,
    long Generation,
    ResidentActivity Activity,
    DateTimeOffset? RestUntilUtc,
    string Outcome,
    CombatStrategy Strategy,
    IReadOnlyList<CombatExperience> Fights,
    IReadOnlyList<ResidentExperience> Experiences,
    IReadOnlyDictionary<ExperienceDomain, ResidentConclusion> Conclusions,
    int LastActionTick,
    int AppliedSteps,
    string Persistence)
{
    public long SimulationTick { get; init; }

    public StrategyInspection? MemorizedExecution { get; init; }

    /// <summary>
    /// Starts as an empty list, so a snapshot that never sets it still reads as empty. The list
    /// collections below follow the same rule.
    /// </summary>
    public IReadOnlyList<MemorizedStrategy> MemorizedStrategies { get; init; } = [];

    public int MemorizedRevision { get; init; }

    public IReadOnlyList<StrategyRevision> MemorizedHistory { get; init; } = [];

    public int TicksPerSecond { get; init; }

    public long? RestUntilTick { get; init; }

    public ResidentModelPreference ModelPreference { get; init; }

    public ResidentGoal Goal { get; init; }

    public ResidentGoal? SuspendedGoal { get; init; }

    public ResidentMaintenanceStatus Maintenance { get; init; }

    public ResidentBuildSite? BuildSite { get; init; }

    public IReadOnlyList<ResidentGoalOutcome> GoalHistory { get; init; } = [];

    public IReadOnlyList<int> BlockedQuestIds { get; init; } = [];
}
