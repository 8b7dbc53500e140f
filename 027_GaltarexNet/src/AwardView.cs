namespace Galtarex.Net;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One challenger's slice of a match settle — mirrors the WM-4 <c>award</c> wire shape.</summary>
public sealed record AwardView
{
    /// <summary>Seat id of the pilot (matches <see cref="LobbySeatView.SeatId"/>).</summary>
    public int ChallengerId { get; init; }

    /// <summary>Credits granted for this pilot.</summary>
    public long Amount { get; init; }

    /// <summary>Settle reason tag.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>Operator-visible display name for the seat, for the settle summary.</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Platform user id for the seat, when one is known; <c>null</c> otherwise.
    /// </summary>
    public string? TalnodorUserId { get; init; }

    /// <summary>Forward-compatibility bag for additive AwardView fields.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
