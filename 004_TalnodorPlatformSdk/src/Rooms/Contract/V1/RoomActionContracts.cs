/*
 * Records and one enum give the JSON shapes of room actions and commands. Members marked required
 * must be present when System.Text.Json deserializes them, or it throws. Members left absent keep
 * their defaults: lists are empty, Audit is an empty record, and enums and numbers are zero.
 * Localized text always needs English under the "en" key, while Turkish under "tr" may be null.
 */
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

// Action and command shapes named by ProjectRoomContract.StructuralSchema; written from that schema.

public enum ProjectRoomAskFieldRoute
{
    Forward,
    LegacyChatOnly,
    SessionLaneOwned
}

public sealed record RoomActionLocalizedText
{
    /// <summary>
    /// The JSON key is "en", not the property name.
    /// </summary>
    [JsonPropertyName("en")]
    public required string English { get; init; }
    [JsonPropertyName("tr")]
    public string? Turkish { get; init; }
}

public sealed record RoomActionScope
{
    public required string Kind { get; init; }
    public string? TargetId { get; init; }
}

public sealed record RoomActionDisabledReason
{
    public required string Code { get; init; }
    [JsonPropertyName("en")]
    public required string English { get; init; }
    [JsonPropertyName("tr")]
    public string? Turkish { get; init; }
}

public sealed record RoomActionAudit
{
    /// <summary>
    /// A payload that omits the list leaves it empty rather than null.
    /// </summary>
    public IReadOnlyList<long> RowIds { get; init; } = [];
    public string? ProxyRequestId { get; init; }
}

public sealed record RoomActionEnvelope
{
    public required ProjectRoomContractMetadata Contract { get; init; }
    public required string Id { get; init; }
    /// <summary>
    /// RoomId is not required, so an absent value reads as 0.
    /// </summary>
    public int RoomId { get; init; }
    public required RoomActionScope Scope { get; init; }
    public required string Kind { get; init; }
    public required RoomActionLocalizedText Title { get; init; }
    public required RoomActionLocalizedText Meaning { get; init; }
    /// <summary>
    /// An absent state or mode reads as the enum member whose value is 0.
    /// </summary>
    public RoomActionEnvelopeState State { get; init; }
    public ProjectRoomCapabilityMode CapabilityMode { get; init; }
    public bool Enabled { get; init; }
    /// <summary>
    /// Only meaningful when Enabled is false. Enabled defaults to false when missing.
    /// </summary>
    public RoomActionDisabledReason? DisabledReason { get; init; }
    public string? DeepLinkPath { get; init; }
    public string? SupersededBy { get; init; }
    public string? MergedInto { get; init; }
    public required string CreatedBy { get; init; }
    /// <summary>
    /// An absent creation time reads as DateTimeOffset.MinValue. ExpiresUtc stays null, meaning no
    /// expiry is given.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
    /// <summary>
    /// The initializer keeps Audit non-null when the payload leaves it out.
    /// </summary>
    public RoomActionAudit Audit { get; init; } = new();
}

public sealed record ProjectRoomCommandArgument
{
    public required string Name { get; init; }
    public ProjectRoomCommandArgumentKind Kind { get; init; }
    public bool Required { get; init; }
}

public sealed record ProjectRoomCommandDefinition
{
    public required string Id { get; init; }
    public required RoomActionLocalizedText Title { get; init; }
    public required RoomActionLocalizedText Meaning { get; init; }
    public ProjectRoomCommandScope Scope { get; init; }
    /// <summary>
    /// A command declared with no arguments reads as an empty list.
    /// </summary>
    public IReadOnlyList<ProjectRoomCommandArgument> Arguments { get; init; } = [];
    public ProjectRoomCommandReversibility Reversibility { get; init; }
    public bool PlanEligible { get; init; }
    public bool Enabled { get; init; }
    public string? DisabledReasonCode { get; init; }
}

public sealed record ProjectRoomCommandLiveIds
{
    /// <summary>
    /// All four id lists default to empty, so callers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<long> RowIds { get; init; } = [];
    public IReadOnlyList<string> ProjectSlugs { get; init; } = [];
    public IReadOnlyList<string> RelationKinds { get; init; } = [];
    public IReadOnlyList<long> RelationIds { get; init; } = [];
}
