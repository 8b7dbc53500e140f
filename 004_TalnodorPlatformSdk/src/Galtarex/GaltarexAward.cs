/*
 * Immutable, value-equal record linking a seat, user and character to an integer amount.
 */
using System;
namespace Talnodor.Platform.Sdk.Galtarex;
public sealed record GaltarexAward(
    Guid SeatId,
    string UserId,
    string CharacterId,
    int Amount
);
