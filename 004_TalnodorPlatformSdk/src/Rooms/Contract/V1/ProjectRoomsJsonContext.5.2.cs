using System.Text.Json.Serialization;
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    /// <summary>JSON source-generation context for project room payloads.</summary>
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapability))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessageSnapshot))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookRecommendationIdentity))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionScope))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandLiveIds))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandManifest))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionLlmCandidate))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionReceiptRequest))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionReceiptResponse))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusItem))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusItem>))]
    [JsonSerializable(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusResponse))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = JsonSourceGenerationMode.Metadata)]
    public sealed partial class ProjectRoomsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
