/*
 * Defines the shared documentation-history records and the contracts around them, and decodes
 * downloaded history pages. DocumentationHistoryRawDecoder.Decode parses a page and checks each
 * item's scope and origin against the requested account. It then sorts items into imports that
 * deserialize and pass DocumentationHistoryProtocol.Validate, and opaque records kept with their
 * raw JSON under a hash. An opaque record becomes a quarantine description through Describe. The
 * interfaces separate downloading, revalidating quarantined records, reading native facts and the
 * export policy that decides what is shared, and the sync worker reduces cycle failures to fixed
 * codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

// The shared-history records, written from what DocumentationHistoryProtocol.Validate, the queue,
// the HTTP transport and the native exporter read and build.

public sealed record DocumentationHistoryEvent(
    int SchemaVersion,
    Guid EventId,
    Guid OperationId,
    Guid RecordId,
    long Revision,
    Guid StoreId,
    Guid? InstanceId,
    string Engine,
    string Profile,
    string RunId,
    string Kind,
    DateTimeOffset OriginalCreatedUtc,
    DateTimeOffset OccurredUtc,
    Guid? PredecessorEventId,
    DocumentationHistoryProvenance Provenance,
    DocumentationHistoryPrivacy Privacy,
    DocumentationHistoryContent Content);

/// <summary>Which build produced an event; every digest is lowercase SHA-256 hex or null.</summary>
public sealed record DocumentationHistoryProvenance(
    string EngineVersion,
    string? EngineArtifactSha256 = null,
    string? PublicationSha256 = null,
    string? ConfigurationSha256 = null,
    string? RuntimeSha256 = null)
{
    /// <summary>
    /// Always yields four entries in this fixed order, nulls included, so callers can check each
    /// digest in turn.
    /// </summary>
    public IEnumerable<string?> Hashes() => [EngineArtifactSha256, PublicationSha256, ConfigurationSha256, RuntimeSha256];
}

/// <summary>PayloadSha256 is the digest of the event's content; ReceiptId names the privacy decision.</summary>
public sealed record DocumentationHistoryPrivacy(string Classification, string ReceiptId, string PayloadSha256, string PolicySha256);

/// <summary>
/// The text of an event; any field may be null, and Citations is never null in Empty.
/// </summary>
public sealed record DocumentationHistoryContent(
    string? Question,
    string? Answer,
    string? Feedback,
    string? Decision,
    string? Note,
    IReadOnlyList<string> Citations)
{
    /// <summary>
    /// One shared instance with every text field null and no citations.
    /// </summary>
    public static DocumentationHistoryContent Empty { get; } = new(null, null, null, null, null, []);

    /// <summary>
    /// Computed from Question and Answer and kept out of the JSON, so it is never written as a
    /// property.
    /// </summary>
    [JsonIgnore]
    public bool HasQuestionOrAnswer => Question is not null || Answer is not null;
}

/// <summary>A downloaded event as the platform recorded it for one account scope.</summary>
public sealed record DocumentationHistoryImport(
    DocumentationHistoryEvent Event,
    string ScopeId,
    string? OriginAccountId,
    DateTimeOffset ReceivedUtc,
    bool Authoritative,
    string Status,
    string[] Notes);

/// <summary>
/// BeforeCursor may be null; NextCursor is the cursor for the following download.
/// </summary>
public sealed record DocumentationHistoryPage(string? BeforeCursor, string NextCursor, DocumentationHistoryImport[] Items);

/// <summary>
/// A downloaded record this SDK cannot read, kept byte for byte (RawJson) under the SHA-256 of
/// those bytes so it can be reprocessed after an update.
/// </summary>
public sealed record DocumentationHistoryOpaqueImport(
    string ImportSha256,
    Guid EventId,
    Guid RecordId,
    string Engine,
    string Profile,
    int SchemaVersion,
    string ScopeId,
    string? OriginAccountId,
    string EventSha256,
    DateTimeOffset OriginalCreatedUtc,
    DateTimeOffset ExpiresUtc,
    string? RawJson,
    string Reason,
    DateTimeOffset? LocalReceivedUtc = null)
{
    /// <summary>
    /// A null origin account shows as "unknown", and a missing local receipt time falls back to the
    /// original creation time. The last argument tells whether the raw bytes are still held, and
    /// QuarantineSha256 carries the import hash so the item can be found again.
    /// </summary>
    public DocumentationHistoryQuarantineItem Describe() =>
        new(EventId, RecordId, Engine, Profile, SchemaVersion, OriginAccountId ?? "unknown", OriginalCreatedUtc,
            LocalReceivedUtc ?? OriginalCreatedUtc, ExpiresUtc, EventSha256, Reason, RawJson is not null)
        { QuarantineSha256 = ImportSha256 };
}

public sealed record DocumentationHistoryReceipt(
    Guid EventId,
    Guid OperationId,
    string EventSha256,
    string Status);

/// <summary>Splits a downloaded page into readable imports and opaque records it keeps for later.</summary>
public static class DocumentationHistoryRawDecoder
{
    /// <summary>
    /// Each item must belong to the requested scope and carry an origin account. One mismatch
    /// rejects the whole page rather than quarantining that item.
    /// </summary>
    public static DocumentationHistoryRawPage Decode(byte[] json, string scopeId)
    {
        // Malformed JSON throws from Parse here, before any item is looked at.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("History page is malformed.");
        var accepted = new List<DocumentationHistoryImport>();
        var quarantined = new List<DocumentationHistoryOpaqueImport>();
        foreach (var item in items.EnumerateArray())
        {
            // The raw text is taken first so that the quarantine hash and RawJson hold exactly the
            // bytes that arrived.
            string raw = item.GetRawText();
            string? scope = Text(item, "scopeId");
            string? origin = Text(item, "originAccountId");
            // Text returns null for a missing or non-string property, so an absent scopeId also
            // fails this check.
            if (scope != scopeId || string.IsNullOrWhiteSpace(origin))
                throw new InvalidDataException("History response origin/scope is missing or differs from the requested account/project.");
            // Only JSON, argument and not-supported exceptions send an item to quarantine; any
            // other exception ends decoding of the page.
            try
            {
                // A null result is turned into a JsonException so that it is quarantined like any
                // other unreadable item.
                var value = item.Deserialize(DocumentationHistoryProtocol.Type<DocumentationHistoryImport>()) ?? throw new JsonException();
                DocumentationHistoryProtocol.Validate(value.Event);
                accepted.Add(value);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
            {
                // When "event" is missing or not an object, e stays the default element, and Text,
                // Id and Date then give null, Guid.Empty and the default date.
                var e = item.TryGetProperty("event", out var found) && found.ValueKind == JsonValueKind.Object ? found : default;
                var created = Date(e, "originalCreatedUtc");
                // Unreadable fields fall back to Guid.Empty, "unknown" or schema version 0, and
                // the record expires 90 days after its original creation time.
                quarantined.Add(new(
                    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw))),
                    Id(e, "eventId"), Id(e, "recordId"), Text(e, "engine") ?? "unknown", Text(e, "profile") ?? "unknown",
                    e.ValueKind == JsonValueKind.Object && e.TryGetProperty("schemaVersion", out var v) && v.TryGetInt32(out var version) ? version : 0,
                    scope, origin, Text(item, "eventSha256") ?? "", created, created.AddDays(90), raw, "unsupported"));
            }
        }
        return new(Text(root, "beforeCursor")!, Text(root, "nextCursor")!, accepted.ToArray(), quarantined.ToArray());
    }

    /// <summary>
    /// Null unless the element is an object that has this property as a JSON string, so a number or
    /// a nested object reads as absent.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A missing or non-GUID value gives Guid.Empty.
    /// </summary>
    private static Guid Id(JsonElement element, string name) => Guid.TryParse(Text(element, name), out var id) ? id : Guid.Empty;

    /// <summary>
    /// A missing or unparseable value gives default(DateTimeOffset).
    /// </summary>
    private static DateTimeOffset Date(JsonElement element, string name) => DateTimeOffset.TryParse(Text(element, name), out var date) ? date : default;
}

public interface IDocumentationHistoryRawTransport
{
    Task<DocumentationHistoryRawPage> DownloadRawAsync(string? cursor, CancellationToken ct);
}

public interface IDocumentationHistoryQuarantineRevalidator
{
    string ScopeKey { get; }
    /// <summary>
    /// ScopeKey names the account scope whose quarantined records this revalidator handles.
    /// </summary>
    Task<DocumentationHistoryRevalidation> RevalidateAsync(DocumentationHistoryRevalidationRequest request, CancellationToken ct);
}

/// <summary>Reads the facts a local documentation engine recorded.</summary>
public interface IDocumentationHistoryNativeSource
{
    IAsyncEnumerable<DocumentationHistoryCandidate> ReadAsync(CancellationToken ct);
}

/// <summary>Decides what of a native fact may be shared: returns the event to export, or null to withhold it.</summary>
public interface IDocumentationHistoryExportPolicy
{
    /// <summary>
    /// A null result withholds the fact. Otherwise the returned event, built from metadata and
    /// localContent, is what gets exported.
    /// </summary>
    Task<DocumentationHistoryEvent?> PrepareAsync(string scopeKey, DocumentationHistoryEvent metadata, DocumentationHistoryContent localContent, CancellationToken ct);
}

public enum DocumentationHistoryExportStatus
{
    Completed,
    Failed
}

/// <summary>
/// Declare builds newline-separated lines: the tag, the revision in invariant culture, the
/// capabilities, then one "engine:profile:publication:runtime" line per source. For example,
/// revision 7 with two sources gives five lines.
/// </summary>
public static class DocumentationCounterpartIdentity
{
    /// <summary>
    /// True only for exactly 64 lowercase hex characters, so uppercase hex and null fail.
    /// </summary>
    public static bool IsSha256(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The declaration a counterpart publishes: revision, capabilities and each verified source.</summary>
    public static string Declare(string sanitizedCapabilities, DocumentationSourceIdentity[] sources, long revision) =>
        string.Join('\n', ["documentation-counterpart-v1", revision.ToString(System.Globalization.CultureInfo.InvariantCulture), sanitizedCapabilities,
            .. sources.Select(s => string.Join(':', s.Engine, s.Profile, s.PublicationSha256, s.RuntimeSha256))]);
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
[JsonSerializable(typeof(DocumentationHistoryBinding))]
[JsonSerializable(typeof(DocumentationHistoryCandidate))]
[JsonSerializable(typeof(DocumentationNativeProjection))]
internal sealed partial class NativeExportJsonContext : JsonSerializerContext;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16)]
[JsonSerializable(typeof(DocumentationHistoryReviewerCall))]
internal sealed partial class DocumentationHistoryReviewerJsonContext : JsonSerializerContext;

public sealed partial class DocumentationHistorySyncWorker
{
    /// <summary>Maps a failed cycle to one of the content-free failure codes producers may report.</summary>
    private static string Classify(Exception failure) => failure switch
    {
        UnauthorizedAccessException => "authorization",
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden } => "authorization",
        InvalidOperationException { Message: "documentation-history-export-unavailable" } => "source-unavailable",
        CryptographicException => "protection",
        InvalidDataException => "compatibility-or-persistence",
        IOException => "persistence",
        _ => "sync-unavailable"
    };
}
