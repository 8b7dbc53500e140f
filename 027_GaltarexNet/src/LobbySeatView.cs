namespace Galtarex.Net;


/// <summary>
/// One seat in a game-server lobby state frame — mirrors the WM-4 seat shape.
/// </summary>
public sealed record LobbySeatView
{
    /// <summary>Stable seat id.</summary>
    public int SeatId { get; init; }

    /// <summary>Operator-visible seat name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Registry id of the chosen class, or empty when this seat has not chosen one yet.
    /// </summary>
    public string ClassId { get; init; } = string.Empty;

    /// <summary>
    /// Bot difficulty; empty for human seats.
    /// </summary>
    public string Difficulty { get; init; } = string.Empty;

    /// <summary>True when this seat is the lobby master.</summary>
    public bool IsMaster { get; init; }

    /// <summary>True when this seat is played by a bot.</summary>
    public bool IsBot { get; init; }

    /// <summary>Seat kind tag.</summary>
    public string Kind { get; init; } = "CONNECTED";
}
