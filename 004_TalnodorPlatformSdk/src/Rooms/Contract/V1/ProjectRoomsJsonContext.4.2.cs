/*
 * Declares a System.Text.Json source-generated serializer context for the project room contract
 * types, so they are serialized from metadata built at compile time rather than by runtime
 * reflection. The source generator fills the empty partial class body with type information for
 * each registered type.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    // Metadata mode generates type metadata only, not fast-path write code. Property names are
    // written in camelCase, and reading matches names without regard to case, so a payload with
    // PascalCase names still binds. Each List<T> is registered on its own because the generator
    // needs every closed generic type listed; a type left out here has no metadata in this
    // context.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(ProjectRoomContractMetadata))]
    [JsonSerializable(typeof(ProjectRoomCapability))]
    [JsonSerializable(typeof(ProjectRoomSummary))]
    [JsonSerializable(typeof(List<ProjectRoomSummary>))]
    [JsonSerializable(typeof(ProjectRoomMessage))]
    [JsonSerializable(typeof(List<ProjectRoomMessage>))]
    [JsonSerializable(typeof(ProjectRoomMessageSnapshot))]
    [JsonSerializable(typeof(ProjectRoomRowSnapshot))]
    [JsonSerializable(typeof(List<ProjectRoomRowSnapshot>))]
    [JsonSerializable(typeof(ProjectRoomSnapshotTruncation))]
    [JsonSerializable(typeof(List<ProjectRoomSnapshotTruncation>))]
    [JsonSerializable(typeof(ProjectRoomSnapshot))]
    [JsonSerializable(typeof(CasebookRecommendationIdentity))]
    [JsonSerializable(typeof(CasebookFeedProjectionIdentity))]
    [JsonSerializable(typeof(RoomActionLocalizedText))]
    [JsonSerializable(typeof(RoomActionScope))]
    [JsonSerializable(typeof(RoomActionDisabledReason))]
    [JsonSerializable(typeof(RoomActionAudit))]
    [JsonSerializable(typeof(RoomActionEnvelope))]
    [JsonSerializable(typeof(List<RoomActionEnvelope>))]
    [JsonSerializable(typeof(ProjectRoomCommandArgument))]
    [JsonSerializable(typeof(ProjectRoomCommandDefinition))]
    [JsonSerializable(typeof(List<ProjectRoomCommandDefinition>))]
    [JsonSerializable(typeof(ProjectRoomCommandLiveIds))]
    [JsonSerializable(typeof(ProjectRoomCommandManifest))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionCapability))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionLlmCandidate))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptRequest))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionReceiptResponse))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionStatusItem))]
    [JsonSerializable(typeof(List<ProjectRoomEmailDecisionStatusItem>))]
    [JsonSerializable(typeof(ProjectRoomEmailDecisionStatusResponse))]
    public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext
    {
    }
}
