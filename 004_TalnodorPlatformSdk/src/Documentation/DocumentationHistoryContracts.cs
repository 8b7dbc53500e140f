using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>The validated control stanza for delayed history revalidation.</summary>
public sealed record DocumentationHistoryRevalidationRequest(Guid StoreId, Guid EventId, Guid RecordId,
    string EventSha256, Guid Nonce);

/// <summary>A durable, secret-safe control record outside the moved history.</summary>
public sealed record DocumentationHistoryRevalidation(Guid StoreId, Guid EventId, Guid RecordId, string ScopeId,
    string EventSha256, Guid Nonce, string PolicySha256, string Status, DateTimeOffset ObservedUtc);

/// <summary>The secret-safe result of an explicit quarantine reprocess request.</summary>
public sealed record DocumentationHistoryReprocessResult(Guid EventId, string Status);

/// <summary>An exact reprocess request for one held quarantine event.</summary>
public sealed record DocumentationHistoryReprocessRequest(string QuarantineSha256);

/// <summary>A complete signed reviewer read/acknowledgement/revalidation call.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DocumentationHistoryReviewerCall(Guid StoreId, Guid InstanceId, Guid Nonce,
    DateTimeOffset IssuedUtc)
{
    public string OwnerId { get; init; }
    /// <summary>
    /// Defaults to an empty string when the JSON omits Project, so an omitted project reads as ""
    /// rather than null.
    /// </summary>
    public string Project { get; init; } = "";
    public string? Cursor { get; init; }
    public DocumentationHistoryAcknowledgement? Acknowledgement { get; init; }
    public DocumentationHistoryRevalidationRequest? Revalidation { get; init; }
    /// <summary>
    /// Left out of the JSON when null, so a call without a proof writes no Proof member at all
    /// rather than "Proof": null. Reading still accepts the member when it is present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Proof { get; init; }
}
