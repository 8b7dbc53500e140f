/*
 * Holds one producer's reported sync and token-renewal state as an immutable record, with
 * identity, timestamps, upload backlog, withheld exports and failure flags. Properties are set
 * only at creation through init accessors, so a changed status needs a with-expression copy.
 */
using System;

namespace Talnodor.Platform.Sdk.Documentation;

public sealed record DocumentationHistoryProducerStatus
{
    public Guid StoreId { get; init; }

    public string Engine { get; init; }

    public string Profile { get; init; }

    public DateTimeOffset ReceivedUtc { get; init; }

    public DateTimeOffset SourceObservedUtc { get; init; }

    public DateTimeOffset? LastSuccessfulSyncUtc { get; init; }

    /// <summary>
    /// Being nullable, this can record an unknown backlog, which stays distinct from a reported
    /// count of zero.
    /// </summary>
    public int? PendingUploads { get; init; }

    public DateTimeOffset? OldestPendingUtc { get; init; }

    public int WithheldExports { get; init; }

    public string RenewalState { get; init; }

    public DateTimeOffset? LastRenewalUtc { get; init; }

    public DateTimeOffset? TokenExpiresUtc { get; init; }

    public string? FailureCode { get; init; }

    public bool SourceEnrolled { get; init; }

    public bool ClockMismatch { get; init; }
}
