/*
 * Immutable records for closing a room match's wallet activity: a closure request carrying
 * reservation ids and per-user credits, and a receipt pairing those identifiers with the recorded
 * wallet receipts.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexWalletCredit(
    string UserId,
    string CharacterId,
    GaltarexWalletOperationKind Kind,
    int Amount);

public sealed record GaltarexWalletClosure(
    Guid OperationId,
    string Environment,
    Guid RoomId,
    int MatchIndex,
    string Decision,
    int FundedPot,
    IReadOnlyList<Guid> ReservationIds,
    IReadOnlyList<GaltarexWalletCredit> Credits)
{
    /// <summary>
    /// Computed rather than a positional parameter, so every instance reports 1 and constructors
    /// cannot change it.
    /// </summary>
    public int SchemaVersion => 1;
}

public sealed record GaltarexWalletClosureReceipt(
    Guid OperationId,
    string Environment,
    Guid RoomId,
    int MatchIndex,
    string PayloadHash,
    string Decision,
    int FundedPot,
    IReadOnlyList<GaltarexWalletReceipt> Operations,
    DateTimeOffset RecordedUtc);
