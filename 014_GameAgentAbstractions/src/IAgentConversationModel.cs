/*
 * Declares cancellable async model calls for planning and for resident decisions. It also declares
 * a projector that turns a game's own world state type into an observation and a version.
 */
namespace GameAgent.Abstractions;

public interface IModelProvider
{
    Task<ModelPlanResult> PlanAsync(PlannerContext context, CancellationToken cancellationToken);
}

public interface IResidentDecisionModel
{
    Task<ResidentDecisionResult> DecideAsync(ResidentDecisionBrief brief, CancellationToken cancellationToken);
}

public interface IWorldProjector<TWorldState>
{
    Observation Project(TWorldState worldState, AgentSession session);
    WorldVersion GetVersion(TWorldState worldState);
}
