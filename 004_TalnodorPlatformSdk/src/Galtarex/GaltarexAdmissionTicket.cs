/*
 * Immutable admission ticket bound to one relay, room and seat.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexAdmissionTicket(string Ticket, Uri RelayUri, Guid RoomId, Guid SeatId, string Environment, string Role, DateTimeOffset ExpiresUtc, GaltarexReleaseIdentity Release)
{
    public string ClientKind { get; init; } = "galtarex";
    /// <summary>
    /// Shows only environment, room and seat; the ticket string is left out.
    /// </summary>
    public override string ToString() => $"Galtarex admission {Environment}/{RoomId:D}/{SeatId:D}";
}
