/*
 * Defines the immutable records for documentation history events and a page of them, plus a
 * source-generated System.Text.Json context that handles these and the status, sync and producer
 * records declared alongside. Each event pairs provenance with a privacy level and optional
 * content, and a page carries events with a cursor and retention fields. The context writes
 * camelCase names, rejects JSON that has unknown members, and caps nesting depth at 16.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

public enum DocumentationHistoryPrivacy { Ephemeral, LocalDurable, Cloud }
public enum DocumentationHistoryDecision { Pending, Approved, ChangesRequested }
public enum DocumentationHistoryImport { Native, Snap }
/// <summary>
/// PredecessorEventId is the only provenance field with a default; OccurredUtc is nullable but must
/// still be passed positionally.
/// </summary>
public sealed record DocumentationHistoryProvenance(string SchemaVersion, Guid EventId, Guid OperationId, Guid RecordId, long Revision, Guid StoreId, Guid InstanceId, string Engine, string Profile, Guid RunId, DocumentationHistoryImport ImportKind, DateTimeOffset OriginalCreatedUtc, DateTimeOffset? OccurredUtc, Guid? PredecessorEventId = null);
public sealed record DocumentationHistoryContent(string Question, string Answer, DocumentationHistoryDecision Decision, string? Feedback = null, string? Note = null, IReadOnlyList<string>? Citations = null);
/// <summary>
/// Content is nullable, so an event can carry provenance and privacy with no question and answer
/// attached.
/// </summary>
public sealed record DocumentationHistoryEvent(DocumentationHistoryProvenance Provenance, DocumentationHistoryPrivacy Privacy, DocumentationHistoryContent? Content);
public sealed record DocumentationHistoryRecords(IReadOnlyList<DocumentationHistoryEvent> Items, string? NextCursor, DateTimeOffset RetentionPendingUtc, bool RetentionPending, int UnavailableCount = 0);

[JsonSerializable(typeof(DocumentationHistoryStatus))]
[JsonSerializable(typeof(DocumentationHistoryRecords))]
[JsonSerializable(typeof(DocumentationHistorySyncPreference))]
[JsonSerializable(typeof(DocumentationHistorySyncReceipt))]
[JsonSerializable(typeof(DocumentationHistoryProducerStatuses))]
[JsonSourceGenerationOptions(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow, MaxDepth=16)]
internal partial class DocumentationHistoryControlJsonContext : JsonSerializerContext { }
