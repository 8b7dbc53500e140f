/*
 * Wave phases as byte values; Idle is zero and so is the default.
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
