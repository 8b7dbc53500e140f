namespace Galtarex.Net;

/// <summary>
/// A challenger seat that a pilot took over after its human departed — carried by the HUD and by
/// <see cref="MatchEnded.PilotedSeats"/>.
/// </summary>
public sealed record PilotedSeatView
{
    /// <summary>Seat id of the departed challenger.</summary>
    public int SeatId { get; init; }

    /// <summary>Display name of the departed challenger.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Class the pilot plays.</summary>
    public string ClassId { get; init; } = string.Empty;

    /// <summary>Pilot difficulty.</summary>
    public string Difficulty { get; init; } = string.Empty;

    /// <summary>Tick at which the pilot took the seat.</summary>
    public int SinceTick { get; init; }
}
