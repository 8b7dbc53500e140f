/*
 * Immutable outcome of one wallet operation; RefusalCode defaults to null, and ExternalWalletDelta
 * can only be set through an object initializer.
 */
namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexWalletReceipt(Guid OperationId, string Environment, string PayloadHash,
    string State, int Amount, long BalanceRevision, DateTimeOffset RecordedUtc, string? RefusalCode = null)
{
    public long ExternalWalletDelta { get; init; }
}
