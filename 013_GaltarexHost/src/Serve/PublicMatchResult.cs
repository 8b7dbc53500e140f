/*
 * Immutable records describing a finished match: its outcome, final tick and state hash, funded
 * pot, per-seat awards, master return and evidence hash.
 */
using System;
using System.Collections.Generic;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Serve;

/// <summary>
/// Record equality compares Awards by list reference, not by the awards it contains.
/// </summary>
public sealed record PublicMatchResult(string Environment, Guid RoomId, GaltarexReleaseIdentity Release, string ScenarioHash, string Outcome, long FinalTick, string StateHash, int FundedPot, IReadOnlyList<PublicMatchAward> Awards, int MasterReturn, string EvidenceHash, DateTimeOffset EndedUtc);

public sealed record PublicMatchAward(Guid SeatId, string UserId, int Amount);
