/*
 * Two immutable records: one asks to settle a match by splitting its funded pot into awards,
 * master return, platform fee and burned amount, and one reports the match's wallet operations.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexSettlementRequest(Guid OperationId, Guid RoomId, int MatchIndex, string Environment, string Outcome,
    string ScenarioHash, GaltarexReleaseIdentity Release, string EvidenceHash, long FinalTick, int FundedPot,
    IReadOnlyList<GaltarexAward> Awards, int MasterReturn, int PlatformFee, int Burned);
/// <summary>
/// Reconciled is a stored flag, not derived from Operations, and FinalizedUtc can be null.
/// </summary>
public sealed record GaltarexMatchReceipt(Guid RoomId, int MatchIndex, string Environment, GaltarexRoomState State,
    string Outcome, IReadOnlyList<GaltarexWalletReceipt> Operations, bool Reconciled, DateTimeOffset? FinalizedUtc);
