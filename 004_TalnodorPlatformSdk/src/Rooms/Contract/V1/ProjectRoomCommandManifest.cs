/*
 * Describes, for one room kind, the commands that can be issued from it. The manifest carries
 * schema identity, the source observation time, watermark and subject, the live room, revision and
 * surface ids, and a list of command definitions. Each definition has typed arguments, role and
 * policy strings, visibility, surfaces, providers and capabilities. Collections default to empty
 * arrays, so an absent member reads as an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomCommandArgument
{
    public string Key { get; init; } = string.Empty;
    public string ValueType { get; init; } = string.Empty;
    public bool Required { get; init; }
    public int MaxLength { get; init; }
    public IReadOnlyList<string> AllowedValues { get; init; } = Array.Empty<string>();
}

public sealed record ProjectRoomCommandDefinition
{
    public string CommandId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string InputSchema { get; init; } = string.Empty;
    public string ProducerRole { get; init; } = string.Empty;
    public string StoreRole { get; init; } = string.Empty;
    public string Capability { get; init; } = string.Empty;
    public string AuditPolicy { get; init; } = string.Empty;
    public string AcknowledgementPolicy { get; init; } = string.Empty;
    public string RejectionCode { get; init; } = string.Empty;
    public IReadOnlyList<ProjectRoomCommandArgument> Arguments { get; init; } = Array.Empty<ProjectRoomCommandArgument>();
    public string Kind { get; init; } = string.Empty;
    /// <summary>Foundation Control Center action visibility: home, centerVisible, or centerHidden.</summary>
    public string FoundationVisibility { get; init; } = FoundationControlCenterActionVisibility.Home;
    public IReadOnlyList<string> LaunchableSurfaces { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Providers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public bool Executable { get; init; }
    public string Contract { get; init; } = string.Empty;
    public string? SensitiveAction { get; init; }
    /// <summary>
    /// Unless the manifest supplies a value, a command's permission defaults to "Deny", not to an
    /// empty string like its sibling properties.
    /// </summary>
    public string DefaultPermission { get; init; } = "Deny";
    public string? AxisKey { get; init; }
    public string? HandledBy { get; init; }
    public string? RouteAxis { get; init; }
    public string? CommandBody { get; init; }
}

/// <summary>
/// A class, not a record, so the manifest record's generated equality compares LiveIds by reference
/// rather than by its ids.
/// </summary>
public sealed class ProjectRoomCommandLiveIds
{
    public string? RoomInstanceId { get; init; }
    public string? RevisionId { get; init; }
    public string? SurfaceInstanceId { get; init; }
}

public sealed record ProjectRoomCommandManifest
{
    public int SchemaVersion { get; init; }
    public string SchemaId { get; init; } = string.Empty;
    public string RoomKind { get; init; } = string.Empty;
    public bool MustNotCreateNewEndpoint { get; init; }
    public bool AppendCanonicalEnvelope { get; init; }
    /// <summary>
    /// Read and written by DateTimeOffsetJsonConverter instead of the serializer's built-in
    /// DateTimeOffset handling.
    /// </summary>
    [JsonConverter(typeof(DateTimeOffsetJsonConverter))]
    public DateTimeOffset SourceObservedUtc { get; init; }
    public string SourceWatermark { get; init; } = string.Empty;
    public string SourceSubject { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an instance with every id null, so a manifest without live ids still exposes a
    /// non-null object.
    /// </summary>
    public ProjectRoomCommandLiveIds LiveIds { get; init; } = new();
    public IReadOnlyList<ProjectRoomCommandDefinition> Commands { get; init; } = Array.Empty<ProjectRoomCommandDefinition>();
}
