/*
 * One wallet change for a character in one match of a room.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexWalletOperation(
    Guid OperationId,
    string Environment,
    Guid RoomId,
    int MatchIndex,
    string UserId,
    string CharacterId,
    GaltarexWalletOperationKind Kind,
    int Amount,
    Guid? ReservationId = null)
{
    /// <summary>
    /// Always returns 1; it has no setter.
    /// </summary>
    public int SchemaVersion => 1;
}
