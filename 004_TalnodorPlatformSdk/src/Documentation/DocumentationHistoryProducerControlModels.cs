/*
 * Describes the sync status of one producer and a list of them, where availability, counts and
 * observation time are required and the sync, sequence and timestamp fields are optional.
 */
using System;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Unlike the single status record, Expired here is a nullable bool and the quarantine count is
/// named QuarantinedReceipts.
/// </summary>
public sealed record DocumentationHistoryProducerStatus(string ProducerClientId, bool Available, DocumentationHistorySyncState SyncState,
    int PendingUploads, DateTimeOffset? OldestPendingUtc, int WithheldExports, DateTimeOffset? LastSuccessfulSyncUtc, DateTimeOffset ObservedUtc,
    bool? SyncEnabled = null, DateTimeOffset? SyncRequestedUtc = null, bool? CanChangeSync = null, bool? CloudEnrolled = null, bool? ReconnectRequired = null, bool? Expired = null,
    long? PublicationSequence = null, long? UploadSequence = null, long? ConflictCount = null, long? QuarantinedReceipts = null, long? RetentionPendingCount = null,
    DateTimeOffset? LastUploadUtc = null, DateTimeOffset? LastDownloadUtc = null, DateTimeOffset? LastAcknowledgementUtc = null);
/// <summary>
/// Items is a plain array, with a Truncated flag and an UnavailableCount kept beside it.
/// </summary>
public sealed record DocumentationHistoryProducerStatuses(DocumentationHistoryProducerStatus[] Items, bool Truncated, int UnavailableCount);
