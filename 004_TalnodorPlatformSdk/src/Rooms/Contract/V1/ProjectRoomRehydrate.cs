/*
 * Defines the request and result shapes for rehydrating a project room. The result sorts per-field
 * items into missing, created, restored, skipped and blocked lists. The file also declares the
 * source-generated System.Text.Json context that serializes these and the other room contract
 * types. Callers pass a type's metadata from this context to the serializer, and types without an
 * attribute here get metadata only when reached through a listed type.
 */
using System.ComponentModel.DataAnnotations;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// One field-level outcome; Field, Code and Reason are required members, so C# object creation must
/// set all three.
/// </summary>
public sealed record ProjectRoomRehydrateItem
{
    public required string Field { get; init; }
    public required string Code { get; init; }
    public required string Reason { get; init; }
    public string? BindingId { get; init; }
    public string? ProjectId { get; init; }
    public bool Required { get; init; }
}

public sealed record ProjectRoomRehydrateRequest
{
    [Range(0, int.MaxValue)]
    public int RoomId { get; init; }
    public string? RequestedBindingId { get; init; }
    /// <summary>
    /// True by default, and the initializer also holds for JSON input that omits the member, so
    /// linked bindings are included unless the request says false.
    /// </summary>
    public bool IncludeLinkedBindings { get; init; } = true;
    /// <summary>
    /// Likewise true unless explicitly turned off.
    /// </summary>
    public bool SuppressNativeWebsite { get; init; } = true;
}

public sealed record ProjectRoomRehydrateResult
{
    /// <summary>
    /// Starts as a newly constructed instance rather than null.
    /// </summary>
    public RoomActionTest Test { get; init; } = new();
    public string? BindingId { get; init; }
    public string? LocationProfileId { get; init; }
    public int RoomId { get; init; }
    /// <summary>
    /// Each outcome list starts as an empty array, so a result with nothing to report still
    /// serializes five empty lists rather than nulls.
    /// </summary>
    public IReadOnlyList<ProjectRoomRehydrateItem> Missing { get; init; } = Array.Empty<ProjectRoomRehydrateItem>();
    public IReadOnlyList<ProjectRoomRehydrateItem> Created { get; init; } = Array.Empty<ProjectRoomRehydrateItem>();
    public IReadOnlyList<ProjectRoomRehydrateItem> Restored { get; init; } = Array.Empty<ProjectRoomRehydrateItem>();
    public IReadOnlyList<ProjectRoomRehydrateItem> Skipped { get; init; } = Array.Empty<ProjectRoomRehydrateItem>();
    public IReadOnlyList<ProjectRoomRehydrateItem> Blocked { get; init; } = Array.Empty<ProjectRoomRehydrateItem>();
}

// Property names are written in camelCase, and name matching ignores case on read. Metadata mode
// generates only type metadata, so serialization runs through the metadata-driven serializer
// rather than generated fast-path writers. Closed List<T> types are registered separately so the
// context exposes type info for a list as the root value, such as a JSON array of summaries. The
// generator supplies the rest of this partial class, including a type-info property for each
// registered type.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomContractMetadata))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomCapability))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomSummary))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomSummary>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomMessage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomMessage>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomMessageSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomRowSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomRowSnapshot>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomSnapshotTruncation))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomSnapshotTruncation>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CasebookRecommendationIdentity))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CasebookFeedProjectionIdentity))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomControlCenterIdentity))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomRehydrateItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomRehydrateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomRehydrateResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoomActionLocalizedText))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoomActionScope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoomActionDisabledReason))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoomActionAudit))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RoomActionEnvelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<RoomActionEnvelope>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomCommandArgument))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomCommandDefinition))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomCommandDefinition>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomCommandLiveIds))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomCommandManifest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionCapability))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionLlmCandidate))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionStatusItem))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<ProjectRoomEmailDecisionStatusItem>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomEmailDecisionStatusResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomAgentTaskRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomAgentTaskStep))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomAgentTask))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProjectRoomAgentTaskSnapshot))]
public sealed partial class ProjectRoomsJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
