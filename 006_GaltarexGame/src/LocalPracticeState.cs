/*
 * Names the states a local practice session can be in.
 */
namespace Galtarex.Game;

public enum LocalPracticeState
{
    Briefing,
    Running,
    PausePending,
    Paused,
    WaitingForReady,
    Finished
}
