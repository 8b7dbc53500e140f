/*
 * Defines two immutable records: a producer's observation of sync, upload, export and renewal
 * state tied to a policy hash, and a status that adds receipt time and two flags.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// Deserialization fails when the JSON has a property that matches no member.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DocumentationHistoryProducerObservation(
    Guid ObservationId, Guid StoreId, string Engine, string Profile,
    DateTimeOffset ObservedUtc, DateTimeOffset? LastSuccessfulSyncUtc, int? PendingUploads, DateTimeOffset? OldestPendingUtc,
    int WithheldExports, string RenewalState, DateTimeOffset? LastRenewalUtc, DateTimeOffset? TokenExpiresUtc, string? FailureCode,
    string PolicySha256)
{
    /// <summary>
    /// Left out of serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Proof { get; init; }
}

/// <summary>
/// Keeps both the receipt time and the source's observation time.
/// </summary>
public sealed record DocumentationHistoryProducerStatus(
    Guid StoreId, string Engine, string Profile, DateTimeOffset ReceivedUtc, DateTimeOffset SourceObservedUtc,
    DateTimeOffset? LastSuccessfulSyncUtc, int? PendingUploads, DateTimeOffset? OldestPendingUtc, int WithheldExports, string RenewalState,
    DateTimeOffset? LastRenewalUtc, DateTimeOffset? TokenExpiresUtc, string? FailureCode, bool SourceEnrolled, bool ClockMismatch);
