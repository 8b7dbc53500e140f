/*
 * Defines immutable records for a wallet and escrow health snapshot and for a status request
 * naming environment, room and match.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Read-only Galtarex wallet/escrow facts.
/// </summary>
public sealed record GaltarexWalletHealth(
    string Environment,
    bool AuthorityHeld,
    int PendingOperations,
    int OpenEscrows,
    DateTimeOffset? OldestOpenUtc,
    DateTimeOffset CheckedUtc)
{
    /// <summary>
    /// Computed rather than stored, so every instance reports 1.
    /// </summary>
    public int SchemaVersion => 1;
}

public sealed record GaltarexWalletStatusRequest(
    string Environment,
    Guid RoomId,
    int MatchIndex);
