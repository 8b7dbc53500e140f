/*
 * Lanes that agent inference runs in, numbered explicitly 0 to 4.
 */
namespace GameAgent.Abstractions;

public enum AgentInferenceLane
{
    Resident = 0,
    Conversation = 1,
    Commander = 2,
    Tactical = 3,
    Doctrine = 4,
}
