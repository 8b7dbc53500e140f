/*
 * Names the end-of-match choices: leave, replay, or replay as master.
 */
namespace Galtarex.Game;

public enum MatchNavigationAction
{
    Leave,
    Replay,
    ReplayAsMaster
}
