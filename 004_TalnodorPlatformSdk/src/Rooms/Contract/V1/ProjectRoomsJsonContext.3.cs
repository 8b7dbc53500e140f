/*
 * Builds compile-time JSON metadata for the version 1 rooms contract types, so they can be
 * serialized and deserialized with System.Text.Json without runtime reflection. Callers pass this
 * context, or one of its generated type-info properties, to JsonSerializer. Property types
 * reachable from a listed type are included by the generator, but a type used as a top-level value
 * must be listed itself.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

// Output uses camelCase property names, while reading matches names regardless of case, so
// "RoomId" and "roomId" both bind. Metadata mode produces only type metadata and no fast-path
// writer, so serialization still walks that metadata and honours any runtime options.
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
[JsonSerializable(typeof(ProjectRoomControlCenterIdentity))]
[JsonSerializable(typeof(ProjectRoomRehydrateItem))]
[JsonSerializable(typeof(ProjectRoomRehydrateRequest))]
[JsonSerializable(typeof(ProjectRoomRehydrateResult))]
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
[JsonSerializable(typeof(ProjectRoomAgentTaskRequest))]
[JsonSerializable(typeof(ProjectRoomAgentTaskStep))]
[JsonSerializable(typeof(ProjectRoomAgentTask))]
[JsonSerializable(typeof(ProjectRoomAgentTaskSnapshot))]
public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext;
