/*
 * Byte-sized wave phases, from Idle at 0 through Complete and Failed.
 */
namespace GameAgent.Abstractions;

public enum WavePhase : byte
{
    Idle = 0,
    Countdown = 1,
    Active = 2,
    Complete = 3,
    Failed = 4,
}
