/*
 * Turns a match outcome and the local player's role into localized overlay text through Loc.
 * Victory and defeat pick master or fighter keys, termination shares one key, and any other
 * outcome reads as still in progress.
 */
using Galtarex.Contracts;

namespace Galtarex.Game;

/// <summary>The Match-result overlay, worded per outcome rather than one template per role.</summary>
public static class MatchResultText
{
    public static string Title(MatchOutcome outcome, bool isMaster) => outcome switch
    {
        MatchOutcome.Victory => Loc.T(isMaster ? "result.title.victory.master" : "result.title.victory.fighter"),
        MatchOutcome.Defeat => Loc.T(isMaster ? "result.title.defeat.master" : "result.title.defeat.fighter"),
        MatchOutcome.Termination => Loc.T("result.title.aborted"),
        _ => Loc.T("result.title.inProgress"),
    };

    /// <summary>
    /// The defeat wave is the wave after those cleared, capped at the wave count and never below 1:
    /// 3 cleared of 3 shows wave 3, and a count of 0 shows wave 1. Other outcomes yield an empty
    /// reason.
    /// </summary>
    public static string Reason(MatchOutcome outcome, bool isMaster, int wavesCleared, int waveCount)
        => outcome switch
        {
            MatchOutcome.Victory => Loc.N("result.reason.victory", waveCount),
            MatchOutcome.Defeat => Loc.T(isMaster ? "result.reason.defeat.master" : "result.reason.defeat.fighter",
                ("wave", Math.Min(wavesCleared + 1, Math.Max(1, waveCount))), ("count", waveCount)),
            MatchOutcome.Termination => Loc.T("result.reason.aborted"),
            _ => string.Empty,
        };
}
