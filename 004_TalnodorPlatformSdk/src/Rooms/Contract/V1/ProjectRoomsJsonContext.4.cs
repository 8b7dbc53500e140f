/*
 * Declares a compile-time System.Text.Json serializer context for the project room contract types,
 * so their JSON metadata is generated at build time instead of found by reflection at run time.
 * Callers pass this context, or one of its generated type-info properties, to JsonSerializer to
 * read and write rooms, snapshots, commands, actions, email decisions and agent tasks. The
 * attributes only declare which types are covered; the source generator emits the class's members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

// With camel-case naming, a property named RoomId is written as roomId, and case-insensitive
// matching also accepts RoomId or ROOMID when reading. Metadata mode generates type info that
// serves both serialization and deserialization. Each List<T> is registered separately so that a
// list can be the root value. The class must stay partial so the generator can add its members.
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
