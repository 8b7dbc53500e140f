/*
 * Immutable, value-equal snapshot of one room's match state, with its closure receipt and the time
 * it was checked.
 */
using System;
namespace Talnodor.Platform.Sdk.Galtarex;
public sealed record GaltarexWalletStatus(
    string Environment,
    Guid RoomId,
    int MatchIndex,
    string State,
    GaltarexWalletClosureReceipt Closure,
    DateTimeOffset CheckedUtc
);
