namespace Galtarex.Net;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Settle result of a match (WM-4 <c>matchEnded</c>).
/// </summary>
public sealed record MatchEnded
{
    /// <summary>Match outcome.</summary>
    public string Outcome { get; init; } = string.Empty;

    /// <summary>Waves cleared in the match.</summary>
    public int WavesCleared { get; init; }

    /// <summary>Total stake in the pot at settle time.</summary>
    public long Pot { get; init; }

    /// <summary>Per-challenger payout summary.</summary>
    public IReadOnlyList<AwardView> Awards { get; init; } = System.Array.Empty<AwardView>();

    /// <summary>Credits returned to the master for this match.</summary>
    public long ReturnedToMaster { get; init; }

    /// <summary>Credits burned this match.</summary>
    public long Burned { get; init; }

    /// <summary>Seats that were piloted during the match.</summary>
    public IReadOnlyList<PilotedSeatView>? PilotedSeats { get; init; }

    /// <summary>Forward-compatibility bag for additive MatchEnded fields.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
