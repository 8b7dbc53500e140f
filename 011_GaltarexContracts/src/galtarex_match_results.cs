#nullable enable
using System.Collections.Generic;

namespace Galtarex.Contracts;

/// <summary>
/// Final standing of one roster seat at match end. Bot seats leave
/// TalnodorUserId null. IdentityKind distinguishes user/guest/simple/aldeto
/// records; PilotedFromTick is -1 when the seat was never piloted.
/// </summary>
public readonly record struct ChallengerResult(
    int ChallengerId,
    string DisplayName,
    bool IsBot,
    bool Survived,
    float DamageDealt,
    int Deaths,
    string? TalnodorUserId = null,
    string IdentityKind = IdentityKinds.Simple,
    int PilotedFromTick = -1);

/// <summary>
/// One transfer the match rules award — to a surviving challenger or back to
/// the host as a pot return.
/// </summary>
/// <param name="ChallengerId">The awarded roster seat, or -1 for a pot return.</param>
/// <param name="Amount">The transfer magnitude.</param>
/// <param name="Reason">Why it was awarded.</param>
public readonly record struct PrizeAward(int ChallengerId, long Amount, string Reason);

/// <summary>
/// One resolved match's purse. The awards, <see cref="ReturnedToMaster"/> and
/// <see cref="Burned"/> together should account for the whole <see cref="Pot"/>;
/// <see cref="Balances"/> reports that explicitly.
/// </summary>
public sealed record PrizeBreakdown(
    long Pot,
    MatchOutcome Outcome,
    IReadOnlyList<PrizeAward> Awards,
    long ReturnedToMaster,
    long Burned)
{
    /// <summary>Total distributed to challengers across all awards.</summary>
    public long TotalAwarded
    {
        // This is recomputed on every read by walking Awards.
        get
        {
            // An empty Awards list sums to 0, so a pot that is wholly returned or burned still
            // balances.
            long total = 0;
            // Amounts are summed as given, signs included. Nothing here rejects a negative award.
            for (int i = 0; i < Awards.Count; i++) total += Awards[i].Amount;
            // Example: Pot 100, awards 60 + 25, returned 10, burned 5 gives 100, so Balances is
            // true.
            return total;
        }
    }

    /// <summary>True when every unit of <see cref="Pot"/> is accounted for.</summary>
    public bool Balances => TotalAwarded + ReturnedToMaster + Burned == Pot;
}
