/*
 * Reports a session's capability descriptors and, given the current observation, the names of the
 * actions it may take.
 */
namespace GameAgent.Abstractions;

public interface ICapabilityProvider
{
    IReadOnlyList<CapabilityDescriptor> GetCapabilities(AgentSession session);
    IReadOnlyList<string> GetAllowedActions(AgentSession session, Observation currentObservation);
}
