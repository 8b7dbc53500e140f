/*
 * Defines the history transfer route and limits, a SHA-256 digest over source-generated JSON, and
 * the checks an event must pass before export. Validate works in stages: required ids, revision,
 * dates and enumerated values; field lengths and privacy fields; a metadata-only event carrying no
 * text; well-formed provenance digests; a content digest matching Privacy.PayloadSha256; and a
 * serialized size of at most MaxEventBytes. Every failure throws ArgumentException. Digest feeds
 * both the payload check here and DocumentationHistoryAttestation.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Talnodor.Platform.Sdk.Documentation;

public static class DocumentationHistoryProtocol
{
    public const string Route = "/api/documentation/history/v1";
    public const int MaxEventBytes = 131_072;
    public const int MaxBatchCount = 50;
    public static JsonSerializerOptions Json => DocumentationHistoryJsonContext.Default.Options;
    /// <summary>
    /// Type info comes only from DocumentationHistoryJsonContext; a type it does not register gives
    /// NotSupportedException.
    /// </summary>
    internal static JsonTypeInfo<T> Type<T>() => DocumentationHistoryJsonContext.Default.GetTypeInfo(typeof(T)) as JsonTypeInfo<T>
        ?? throw new NotSupportedException("The documentation history type is not registered.");
    /// <summary>
    /// Digests are lowercase hex, matching what Hash accepts, so Digest(value.Content) can be
    /// compared directly with PayloadSha256.
    /// </summary>
    public static string Digest<T>(T value) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Type<T>())));
    public static void Validate(DocumentationHistoryEvent value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.SchemaVersion != 1 || value.EventId == Guid.Empty || value.OperationId == Guid.Empty || value.RecordId == Guid.Empty ||
            value.StoreId == Guid.Empty || value.Revision < 1 || value.OccurredUtc == default || value.OriginalCreatedUtc == default ||
            !Key(value.Profile) || value.Engine is not ("psa" or "documenter") || value.RunId is not { Length: > 0 and <= 256 } ||
            value.Kind is not ("question" or "feedback" or "answer" or "review" or "operation" or "tombstone" or "resolution") ||
            value.Content is null || value.Provenance is null || value.Privacy is null ||
            value.Content.Citations is null || value.Content.Citations.Count > 100)
            throw new ArgumentException("Invalid documentation history event.");
        // The "?.Length > n == true" form lets null fields pass and checks only text that is
        // present.
        if (value.Content.Question?.Length > 32_000 == true ||
            value.Content.Answer?.Length > 64_000 == true ||
            value.Content.Feedback?.Length > 8_000 == true ||
            value.Content.Decision?.Length > 100 == true ||
            value.Content.Note?.Length > 2_000 == true ||
            value.Content.Citations.Any(c => c is null || c.Length > 2_000) ||
            value.Privacy.Classification is not ("redacted" or "metadata-only") ||
            !Hash(value.Privacy.PayloadSha256) || !Hash(value.Privacy.PolicySha256) || value.Privacy.ReceiptId is not { Length: > 0 and <= 1024 })
            throw new ArgumentException("History content or privacy receipt is invalid.");
        // Metadata-only events may carry no text at all, and Citations must be an empty list, not
        // just short.
        if (value.Privacy.Classification == "metadata-only" && (value.Content.Question is not null ||
            value.Content.Answer is not null || value.Content.Feedback is not null || value.Content.Decision is not null ||
            value.Content.Note is not null || value.Content.Citations.Count != 0))
            throw new ArgumentException("Metadata-only exports cannot contain text.");
        // Null provenance digests are allowed; any present one must be 64 lowercase hex
        // characters.
        foreach (var digest in value.Provenance.Hashes())
            if (digest is not null && !Hash(digest)) throw new ArgumentException("Invalid provenance digest.");
        // Recomputes the content digest, so a payload edited after its hash was taken is rejected.
        if (Digest(value.Content) != value.Privacy.PayloadSha256) throw new ArgumentException("History payload digest mismatch.");
        // Size is checked last on the full serialized event against 131,072 bytes.
        var json = JsonSerializer.SerializeToUtf8Bytes(value, Type<DocumentationHistoryEvent>());
        if (json.Length > MaxEventBytes) throw new ArgumentException("History event exceeds the transfer limit.");
    }
    /// <summary>
    /// Keys are 1–100 ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    static bool Key(string? value) => value is { Length: > 0 and <= 100 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase hex is rejected.
    /// </summary>
    static bool Hash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
