/*
 * Byte-sized kinds of agent commitment, numbered explicitly 0 to 6.
 */
namespace GameAgent.Abstractions;

public enum AgentCommitmentKind : byte
{
    Routine = 0,
    Follow = 1,
    Wait = 2,
    Assist = 3,
    Retreat = 4,
    Guard = 5,
    Cooperate = 6,
}
