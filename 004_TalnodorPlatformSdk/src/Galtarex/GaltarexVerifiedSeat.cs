/*
 * Seat and user details confirmed for one ticket, room and release.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexVerifiedSeat(
    Guid TicketId,
    Guid RoomId,
    Guid SeatId,
    string Environment,
    string UserId,
    string DisplayName,
    string Role,
    DateTimeOffset ExpiresUtc,
    GaltarexReleaseIdentity Release)
{
    /// <summary>
    /// Optional; null unless set by an initializer.
    /// </summary>
    public GaltarexBridgeGrant? BridgeGrant { get; init; }
}
