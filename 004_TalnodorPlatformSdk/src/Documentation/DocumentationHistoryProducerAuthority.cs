/*
 * Checks producer observations and turns them into a canonical attestation text, with helpers for
 * freshness and failure codes. Attestation needs a 64-character hex scope and runs Validate
 * without requiring a proof. It then joins a versioned header, the scope and the source-generated
 * JSON of the observation, with Proof cleared.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Exact redacted producer-status rows for one tenant and generation.</summary>
public sealed record DocumentationHistoryProducerStatuses(
    DateTimeOffset ObservedUtc, DocumentationHistoryProducerStatus[] Items, bool Truncated)
{
    public int UnavailableCount { get; init; }
}

/// <summary>Durable receipt for one verified producer observation proof.</summary>
/// <summary>Shared validation and proof canonicalization for producer freshness.</summary>
public static class DocumentationHistoryProducerMonitoring
{
    public const string ObservationUnavailable = "history-observation-unavailable";
    public const int FreshObservationSeconds = 180;
    /// <summary>
    /// A status is fresh when it has no clock mismatch, has a receipt time, and was received no
    /// more than 30 seconds after observedUtc and at most 180 seconds before it. For example,
    /// observed 12:03:00 and received 12:00:30 gives 150 seconds, so it is fresh; received 12:03:40
    /// is too far ahead.
    /// </summary>
    public static bool IsFresh(DateTimeOffset observedUtc, DocumentationHistoryProducerStatus value) =>
        !value.ClockMismatch && value.ReceivedUtc != default && value.ReceivedUtc <= observedUtc.AddSeconds(30) &&
        observedUtc - value.ReceivedUtc <= TimeSpan.FromSeconds(FreshObservationSeconds);
    /// <summary>
    /// Needs exactly 64 lowercase hex characters, so uppercase digests fail.
    /// </summary>
    public static bool Hash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Allows 1 to 100 ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    public static bool Key(string? value) => value is { Length: > 0 } and { Length: <= 100 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
    /// <summary>
    /// Null counts as allowed, meaning no failure.
    /// </summary>
    public static bool SafeFailure(string? value) => value is null or "authorization" or "sync-unavailable" or "source-unavailable" or "projection-unavailable" or "persistence-unavailable" or ObservationUnavailable or "tenant-configuration-or-protection" or "protection" or "compatibility-or-persistence" or "persistence";
    public static string SelectFailure(string? syncFailure, string? observationFailure)
    {
        var value = syncFailure ?? observationFailure;
        // The sync failure wins whenever it is non-null, even if it is disallowed and the
        // observation failure is allowed. If both are null, this returns null.
        return SafeFailure(value) ? value! : "sync-unavailable";
    }
    public static void Validate(DocumentationHistoryProducerObservation value, bool requireProof = true)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.ObservationId == Guid.Empty || value.StoreId == Guid.Empty || value.Engine is not ("psa" or "documenter") || !Key(value.Profile) ||
            value.ObservedUtc == default || value.ObservedUtc > DateTimeOffset.MaxValue.AddDays(-90) || value.PendingUploads is < 0 or > 1_000_000_000 ||
            value.WithheldExports is < 0 or > 1_000_000_000 || value.RenewalState is not ("valid" or "renewing" or "expired" or "unavailable" or "failed") ||
            !SafeFailure(value.FailureCode) || !Hash(value.PolicySha256) || (requireProof && value.Proof is not { Length: > 0 and <= 1024 }))
            throw new ArgumentException("Invalid content-free producer observation.");
    }
    public static string Attestation(string scope, DocumentationHistoryProducerObservation value)
    {
        if (!Hash(scope)) throw new ArgumentException("Exact history scope required.");
        // The proof is not required here because it is cleared before serialization.
        Validate(value, false);
        return "documentation-history-producer-observation-v1\n" + scope + "\n" +
            JsonSerializer.Serialize(value with { Proof = null }, DocumentationHistoryProducerJsonContext.Default.DocumentationHistoryProducerObservation);
    }
}
