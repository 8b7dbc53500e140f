/*
 * Declares the status model for documentation history control: a sync state enum, a runtime
 * identity built from an engine version and optional SHA-256 digests, the full status record, and
 * the records used to request and acknowledge a sync change. Status requires its first six values
 * and gives every later parameter a default.
 */
using System;

namespace Talnodor.Platform.Sdk.Documentation;

public enum DocumentationHistorySyncState { Off, Enabled, Working, Attention, Offline }
public sealed record DocumentationHistoryRuntimeIdentity(string EngineVersion, string? EngineArtifactSha256, string? PublicationSha256, string? ConfigurationSha256, string? PromptsSha256, string? GraphSha256, string? ModelsSha256, string? HarnessSha256, string? SuiteSha256, string? GraderSha256, string? RuntimeSha256);
/// <summary>
/// Optional counters and timestamps default to null rather than zero, so an unreported value
/// differs from a real zero; Enabled and SourceEnrolled default to false, and
/// CriticalWithheldExports defaults to 0.
/// </summary>
public sealed record DocumentationHistoryStatus(DocumentationHistorySyncState SyncState, DateTimeOffset? OldestPendingUtc, int WithheldExports, DateTimeOffset RetentionPendingUtc, bool RetentionPending, DocumentationHistoryRuntimeIdentity RuntimeIdentity, string? NextCursor = null, bool Enabled = false, bool? SyncEnabled = null, DateTimeOffset? SyncRequestedUtc = null, bool? CanChangeSync = null, bool? CloudEnrolled = null, bool? ReconnectRequired = null,
    bool SourceEnrolled = false, DocumentationHistorySyncState? CriticalState = null, int CriticalWithheldExports = 0, string? ProducerClientId = null,
    long? PublicationSequence = null, long? UploadSequence = null, long? ConflictCount = null, long? Quarantined = null, long? Expired = null,
    long? PendingAcknowledgements = null, long? RetentionPendingCount = null, DateTimeOffset? LastUploadUtc = null, DateTimeOffset? LastDownloadUtc = null,
    DateTimeOffset? LastAcknowledgementUtc = null, string? FailureCode = null, bool ClockMismatch = false, DateTimeOffset? ObservedUtc = null);
public sealed record DocumentationHistorySyncReceipt(Guid ReviewerUserId, Guid ReviewerStoreId, bool Requested, DateTimeOffset RequestedUtc);
/// <summary>
/// Carries an int ExpectedRevision next to the requested Enabled flag.
/// </summary>
public sealed record DocumentationHistorySyncPreference(int ExpectedRevision, bool Enabled);
