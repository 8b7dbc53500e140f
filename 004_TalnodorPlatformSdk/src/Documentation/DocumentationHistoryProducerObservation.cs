using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>
/// One unit of producer evidence for the documentation history: the engine's sync, upload and
/// renewal standing at the time it was observed. The optional Proof is left out of the JSON when
/// it is null.
/// </summary>
public sealed record DocumentationHistoryProducerObservation(
    Guid ObservationId,
    Guid StoreId,
    string Engine,
    string Profile,
    DateTimeOffset ObservedUtc,
    DateTimeOffset? LastSuccessfulSyncUtc,
    int? PendingUploads,
    DateTimeOffset? OldestPendingUtc,
    int WithheldExports,
    string RenewalState,
    DateTimeOffset? LastRenewalUtc,
    DateTimeOffset? TokenExpiresUtc,
    string? FailureCode,
    string PolicySha256)
{
    /// <summary>
    /// A null Proof drops the proof member from the written JSON rather than writing null; reading
    /// JSON without that member leaves Proof null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Proof { get; init; }
}
