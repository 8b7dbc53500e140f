/*
 * Shapes a status snapshot of email decision requests. The response stamps a protocol version, a
 * protocol assembly hash and an as-of time. Its items each describe one request: target and
 * version, issue and expiry times, status and chosen action, delivery progress, the latest
 * receipt, and a deep-link path.
 */
#nullable enable
#pragma warning disable CS1591

using System;
using System.Collections.Generic;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomEmailDecisionStatusItem
{
    public required string RequestId { get; init; }
    public int RoomId { get; init; }
    public long WorkSetId { get; init; }
    public required string TargetId { get; init; }
    public required string TargetVersion { get; init; }
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public required string Status { get; init; }
    public string? SelectedActionId { get; init; }
    public string? DispatchId { get; init; }
    public string? DeliveryStatus { get; init; }
    public int DeliveryAttemptCount { get; init; }
    public string? DeliveryReasonCode { get; init; }
    public string? LatestReceiptOutcome { get; init; }
    public string? LatestReceiptReasonCode { get; init; }
    public DateTimeOffset? LatestReceiptProcessedUtc { get; init; }
    public required string DeepLinkPath { get; init; }
}

public sealed record ProjectRoomEmailDecisionStatusResponse
{
    public string ProtocolVersion { get; init; } = "awp-email-decision-v1";
    /// <summary>
    /// Defaults to a fixed string, like ProtocolVersion; an object initializer can replace either.
    /// </summary>
    public string ProtocolAssemblyHash { get; init; } = "bc286a5d5a676d53d95ac6e7d76c3605084ad0466b33aee294294032a45c3528";
    public DateTimeOffset AsOfUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a response built without items enumerates as zero entries
    /// instead of null.
    /// </summary>
    public IReadOnlyList<ProjectRoomEmailDecisionStatusItem> Items { get; init; } = Array.Empty<ProjectRoomEmailDecisionStatusItem>();
}
