/*
 * Registers the V1 rooms contract types, such as room summaries, messages, snapshots, action
 * envelopes, command manifests and email decision requests and responses, with the
 * System.Text.Json source generator. At build time the generator fills in this partial class with
 * a JsonTypeInfo for each listed type and for the types reachable from their members. Passing this
 * context, or one of its type-info properties, to JsonSerializer lets reads and writes use that
 * precomputed metadata instead of runtime reflection. The List<T> registrations give top-level
 * JSON arrays of summaries, messages, row snapshots, truncations, action envelopes, command
 * definitions and status items their own root metadata. A new contract type that is neither listed
 * nor reachable from a listed type has no metadata in this context, so serializing it through the
 * context fails; it needs its own attribute here.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1
{
    using global::Talnodor.Platform.Sdk.Rooms.Contract.V1;

    // These options apply to every type registered below. The CamelCase policy sets the JSON name
    // of each property, so a property named RoomId is written as roomId and matched as roomId on
    // read. PropertyNameCaseInsensitive widens matching on read only, so roomId, RoomId and ROOMID
    // all bind to that property, while writes still emit roomId. Metadata mode makes the generator
    // emit type metadata only, with no fast-path serialize methods, so the serializer's built-in
    // converters do the work in both directions using that metadata.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomContractMetadata))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCapability))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSummary>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessage>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomMessageSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomRowSnapshot>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshotTruncation>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookRecommendationIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.CasebookFeedProjectionIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionLocalizedText))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionScope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionDisabledReason))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionAudit))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.RoomActionEnvelope>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandArgument))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandDefinition>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandLiveIds))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomCommandManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionCapability))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionLlmCandidate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionReceiptRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionReceiptResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusItem))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusItem>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Talnodor.Platform.Sdk.Rooms.Contract.V1.ProjectRoomEmailDecisionStatusResponse))]
    public sealed partial class ProjectRoomsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
