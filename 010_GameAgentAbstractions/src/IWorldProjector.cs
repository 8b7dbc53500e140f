/*
 * Generic over the world-state type; it projects a state into a session's Observation and reports
 * the state's version.
 */
namespace GameAgent.Abstractions;

public interface IWorldProjector<TWorldState>
{
    Observation Project(TWorldState worldState, AgentSession session);
    WorldVersion GetVersion(TWorldState worldState);
}
