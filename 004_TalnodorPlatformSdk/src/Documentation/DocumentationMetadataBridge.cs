/*
 * Declares immutable records for documentation-history receipts, resolutions and reprocess
 * exchanges, plus a source-generated System.Text.Json context. The context serializes these
 * records together with the other history types listed on it. The records hold only data. All JSON
 * shape rules live in the context attributes, so every type read or written through this context
 * shares camelCase naming, strict member matching and a depth limit.
 */
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Positional record: under the context's camelCase policy its properties appear as eventId,
/// operationId, eventSha256 and status.
/// </summary>
public sealed record DocumentationHistoryReceipt(
    Guid EventId,
    Guid OperationId,
    string EventSha256,
    string Status);

/// <summary>
/// RulesetVersion is a long, so it is read and written as a JSON number.
/// </summary>
public sealed record DocumentationHistoryResolution(
    Guid BindingId,
    Guid RulesetId,
    long RulesetVersion,
    Guid ImportId,
    string SourceSha256);

public sealed record DocumentationHistoryReprocessRequest(
    string QuarantineSha256);

public sealed record DocumentationHistoryReprocessResult(
    Guid EventId,
    string Status);

// Unmapped properties in incoming JSON throw a JsonException instead of being skipped, and nesting
// deeper than 16 levels fails. A new field in the JSON therefore needs a matching record property
// first.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    MaxDepth = 16)]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryEvent[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryContent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryImport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryReceipt))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryReceipt[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryPage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryCheckpoint))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryBinding))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryOpaqueImport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryRevalidationRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryRevalidation))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryReprocessRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryReprocessResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonElement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryAcknowledgement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DocumentationHistoryResolution))]
internal sealed partial class DocumentationHistoryJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
