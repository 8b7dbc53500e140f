/*
 * Holds documentation-history flags, revision and backlog counters, last-activity times and
 * reviewer identity as one immutable record; the init-only properties below are not in the
 * positional constructor, so only an object initializer sets them.
 */
using System;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Represents the documentation-history status and revision counters available to the signed-in client.
/// </summary>
public sealed record DocumentationHistoryStatus(
    bool Enabled,
    bool SyncEnabled,
    long Revision,
    long Sequence,
    long Conflicts,
    long Quarantined,
    long Expired,
    long PendingAcknowledgements,
    long RetentionPending,
    DateTimeOffset? LastUploadUtc,
    DateTimeOffset? LastDownloadUtc,
    DateTimeOffset? LastAcknowledgementUtc,
    string? ReviewerUserId,
    Guid? ReviewerStoreId)
{
    public DateTimeOffset? ObservedUtc { get; init; }

    public DateTimeOffset? SyncRequestedUtc { get; init; }

    /// <summary>
    /// Being non-nullable, this reads false unless an initializer sets it.
    /// </summary>
    public bool CanChangeSync { get; init; }

    public string? AccountId { get; init; }
}
