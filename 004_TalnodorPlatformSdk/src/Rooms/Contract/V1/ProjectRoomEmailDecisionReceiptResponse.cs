/*
 * Receipt for an email decision request, giving its id and status, an optional selected action and
 * reason code, and flags for whether it executed or was a replay.
 */
#nullable enable
#pragma warning disable CS1591

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomEmailDecisionReceiptResponse
{
    public required string RequestId { get; init; }

    public required string Status { get; init; }

    public string? SelectedActionId { get; init; }

    public bool Executed { get; init; }

    public bool Replay { get; init; }

    public string? ReasonCode { get; init; }
}
