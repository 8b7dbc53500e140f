/*
 * Declares the version 1 wire shapes for project rooms as immutable positional records, plus one
 * source-generated System.Text.Json context that supplies their serialization metadata. Records
 * nest into one another: messages inside message snapshots, row snapshots and truncation markers
 * inside room snapshots, localized text, scope, audit and disabled reasons inside action
 * envelopes, arguments inside command definitions, live-match flags inside manifests, and steps
 * inside agent tasks. No record validates its values, so any range or consistency rule has to be
 * enforced by whoever builds or reads them.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// The JSON context declares no string enum converter, so these members travel as numbers: None is
/// 0, SendAndReceive is 4 and AdminOperated is 8. Inserting or reordering members changes what
/// existing payloads mean. An absent value reads as 0, which is None.
/// </summary>
public enum ProjectRoomCapability
{
    None,
    Read,
    Send,
    Receive,
    SendAndReceive,
    Integrate,
    Publish,
    Archive,
    AdminOperated
}

public sealed record ProjectRoomSummary(
    int RoomId,
    string Title,
    ProjectRoomCapability LocalCapability,
    string CountryScopeCode,
    string LifecycleStateCode);

/// <summary>
/// Non-nullable strings are only annotations: with the context's options a missing field binds as
/// null instead of failing. CreatedUtc is explicitly nullable, so an absent timestamp stays null
/// rather than becoming default(DateTimeOffset).
/// </summary>
public sealed record ProjectRoomMessage(
    string MessageIdOrCursor,
    int RoomId,
    string Contract,
    string ContractVersion,
    string SubjectKind,
    string SubjectId,
    string SubjectVersion,
    string IdempotencyKey,
    string Body,
    string BodyEmbedded,
    int AuthoritySnapshotVersion,
    DateTimeOffset? CreatedUtc,
    string RowVersion);

/// <summary>
/// Record equality compares Messages by reference, so two snapshots holding equal but separately
/// built lists are not equal.
/// </summary>
public sealed record ProjectRoomMessageSnapshot(
    int RoomId,
    string Title,
    IReadOnlyList<ProjectRoomMessage> Messages);

/// <summary>
/// RecordVersion and the authority snapshot versions are ints here, while the rehydrate and
/// control-center records have same-named fields typed as strings. The last two parameters hold
/// JSON text that the serializer writes as escaped strings. When a payload omits them,
/// deserialization uses the parameter defaults, so a row read without recommendationIdentitiesJson
/// gets an object with an empty recommendationIdentities array, not null.
/// </summary>
public sealed record ProjectRoomRowSnapshot(
    int RoomMessageId,
    int RecordRoomMessageId,
    int RecordRoomId,
    string RecordId,
    string RecordOwnerKey,
    string RecordTitle,
    string RecordBody,
    string RecordContract,
    string RecordContractVersion,
    string RecordContentHash,
    int RecordVersion,
    string RecordStateCode,
    string RecordProblemCode,
    string RecordGrantStateCode,
    bool ReplayAllowed,
    int RoomAuthoritySnapshotVersion,
    int RecordAuthoritySnapshotVersion,
    string RecommendationIdentitiesJson = "{\"recommendationIdentities\":[]}",
    string RoomControlCenterIdentitiesJson = "{\"controlCenterIdentities\":[]}");

/// <summary>
/// No relation between Total, Included and CompleteBeforeIndex is checked; Included 50 with Total
/// 120 is carried exactly as given.
/// </summary>
public sealed record ProjectRoomSnapshotTruncation(
    string Domain,
    string AffectedDomain,
    string State,
    string ReasonCode,
    int Total,
    int Included,
    int CompleteBeforeIndex);

/// <summary>
/// RecordRows and Truncations are independent lists; nothing in the record ties a truncation entry
/// to particular rows.
/// </summary>
public sealed record ProjectRoomSnapshot(
    int RoomId,
    string Title,
    DateTimeOffset? CreatedUtc,
    string RowVersion,
    string SchemaSemanticKey,
    IReadOnlyList<ProjectRoomRowSnapshot> RecordRows,
    IReadOnlyList<ProjectRoomSnapshotTruncation> Truncations);

/// <summary>
/// Every field is a string, including ExpiresAtUtc, so dates are kept as text, and a JSON number in
/// any field fails to bind.
/// </summary>
public sealed record CasebookRecommendationIdentity(
    string Id,
    string IdempotencyKey,
    string Title,
    string ProviderId,
    string ResearchId,
    string AiModel,
    string AiVersion,
    string ExpiresAtUtc,
    string ContentHash);

public sealed record CasebookFeedProjectionIdentity(
    string Id,
    string CaseRecordId,
    string BoundCaseId,
    string CaseAuthoritySnapshot,
    string NarrativeAuthoritySnapshot,
    string SourceTempDataHash,
    string LegalGroundsContent,
    string ProjectionContentHash,
    string GeneratedAtUtc,
    string ExpiresAtUtc,
    string RoomId,
    string RoomMessageId,
    string RecordId,
    string RecordStateCode,
    string RecordProblemCode);

/// <summary>
/// Fields named like numbers or lists, such as RecordVersion and AllowedCommands, are plain
/// strings, so comparing them with the int fields of a row snapshot needs a conversion first.
/// </summary>
public sealed record ProjectRoomControlCenterIdentity(
    string Id,
    string RecordRoomMessageId,
    string RecordRoomId,
    string RecordId,
    string ToolFamily,
    string UiSurface,
    string CapabilityLocale,
    string AllowedCommands,
    string CapabilitySchemaHash,
    string RecordOwnerKey,
    string ConsumerKey,
    string ConsumerRoomSessionKey,
    string RecordVersion,
    string RecordContentHash,
    string RecordStateCode,
    string RecordProblemCode,
    string RoomAuthoritySnapshotVersion,
    string RecordAuthoritySnapshotVersion,
    string DecisionHint,
    string ExpectedReceiptHash,
    string ProvenanceState,
    string ProvenanceReasonCode,
    string RunId,
    string RunContentHash,
    string PlanContentHash,
    string PacketContentHash,
    string RenderedCardContentHashes,
    string ExpiresAtUtc);

/// <summary>
/// An absent Supported reads as false, indistinguishable from an explicit false.
/// </summary>
public sealed record ProjectRoomEmailDecisionCapability(
    bool Supported,
    string StatusPath,
    string ReceiptSubmissionMethod,
    string ReceiptSubmissionPath);


/// <summary>
/// No record in this file embeds this one; it is serialized directly through its own entry in the
/// context.
/// </summary>
public sealed record ProjectRoomEmailDecisionLlmCandidate(
    bool Supported,
    string Path,
    string ParserVersion,
    string SchemaVersion,
    string OutputContentHash,
    string RequestUseState,
    string ValidationState,
    string SelectedRouteDecisionValue);

/// <summary>
/// When missing, the non-nullable IssuedUtc and ExpiresUtc bind as default(DateTimeOffset) and
/// DeliveryAttemptCount as 0, while LatestReceiptProcessedUtc stays null.
/// </summary>
public sealed record ProjectRoomEmailDecisionStatusItem(
    string RequestId,
    int RoomId,
    long WorkSetId,
    string TargetId,
    string TargetVersion,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    string Status,
    string? SelectedActionId,
    string? DispatchId,
    string? DeliveryStatus,
    int DeliveryAttemptCount,
    string? DeliveryReasonCode,
    string? LatestReceiptOutcome,
    string? LatestReceiptReasonCode,
    DateTimeOffset? LatestReceiptProcessedUtc,
    string DeepLinkPath);
/// <summary>
/// RoomId and the version fields are strings here, unlike the int RoomId elsewhere, so a JSON
/// number such as 42 fails to bind while "42" succeeds.
/// </summary>
public sealed record ProjectRoomRehydrateItem(
    string RoomId,
    string RoomAuthoritySnapshotVersion,
    string RoomMessageId,
    string RecordAuthoritySnapshotVersion,
    string RecordOwnerKey,
    string RecordId,
    string RecordVersion,
    string RecordContentHash);

/// <summary>
/// On deserialization the read-only Items list is built as a List, and an empty array gives an
/// empty list.
/// </summary>
public sealed record ProjectRoomRehydrateRequest(
    string ConsumerKey,
    string ConsumerRoomSessionKey,
    IReadOnlyList<ProjectRoomRehydrateItem> Items);

public sealed record ProjectRoomRehydrateResult(
    string Outcome,
    string ProblemCode);

public sealed record RoomActionLocalizedText(
    string Name,
    string Text,
    string Description,
    string ReasonCode);

public sealed record RoomActionScope(
    string Type,
    string TargetId,
    string TargetVersion);

/// <summary>
/// This ReasonCode and the one inside LocalizedText are separate fields, and nothing keeps them
/// equal.
/// </summary>
public sealed record RoomActionDisabledReason(
    RoomActionLocalizedText LocalizedText,
    string ReasonCode,
    string DiagnosticCode,
    string AffectedCapability,
    string RecoveryActionCode);

public sealed record RoomActionAudit(
    string ActorKey,
    string SourceRef,
    string CorrelationId);

/// <summary>
/// Enabled and DisabledReasons are independent, so an enabled envelope may still list reasons.
/// PreconditionsJson and RequestIdempotencyPartsJson are JSON text written as escaped strings, not
/// nested objects.
/// </summary>
public sealed record RoomActionEnvelope(
    string ActionId,
    string ActionKind,
    string ProviderId,
    string ToolFamily,
    string TemplateId,
    string Locale,
    RoomActionLocalizedText LocalizedText,
    string CapabilityId,
    RoomActionScope Scope,
    string PreconditionsJson,
    string RequestIdempotencyPartsJson,
    RoomActionAudit Audit,
    bool Enabled,
    IReadOnlyList<RoomActionDisabledReason> DisabledReasons,
    string AllowedCommandManifestStateCode,
    string ExpectedLifecycleState,
    string ExpectedRecordVersion,
    string ExpectedOutputContentHash,
    string RequestIdempotencyKey);

/// <summary>
/// MaxLength is a string rather than a number and EnumValuesJson is JSON text; neither is checked
/// when a definition is read.
/// </summary>
public sealed record ProjectRoomCommandArgument(
    string ArgumentKey,
    string Type,
    bool Required,
    string MaxLength,
    string EnumValuesJson,
    string LocalizedText,
    string DefaultValue,
    string SecretConstraint);

public sealed record ProjectRoomCommandDefinition(
    string OwnerMessageId,
    string OwnerMessageSchemaKey,
    string Contract,
    string ContractVersion,
    string OwnerKey,
    string ProviderId,
    string ToolFamily,
    string TemplateId,
    string Locale,
    string CapabilityId,
    string RequestedLocal,
    string RequestedCapabilityIds,
    string CatalogManifestRows,
    string CatalogLifecycle,
    string ActionId,
    IReadOnlyList<ProjectRoomCommandArgument> Arguments,
    string ParserVersion,
    string HelpTemplateId,
    bool Repeatable,
    bool PanicAllowed,
    string LifecycleGate,
    string CapabilityIdGate,
    string PreconditionSpec,
    string AcceptedEvent,
    string RejectedEvent,
    string ErrorEvent,
    string AuditReceiptSpec,
    string ConflictCode,
    string StableHashInput,
    string ManifestEntryStateCode,
    string ManifestHash,
    string CatalogManifestEntryId);

/// <summary>
/// Any of the fifteen flags missing from a payload binds as false, the same as a reported
/// non-match.
/// </summary>
public sealed record ProjectRoomCommandLiveIds(
    bool LiveMessageMatched,
    bool LiveContractMatched,
    bool LiveIdempotencyMatched,
    bool LiveCanonicalMatched,
    bool LiveOwnerMatched,
    bool LiveRecordMatched,
    bool LiveActorMatched,
    bool LiveMethodMatched,
    bool LiveTunnelMatched,
    bool LiveScopeMatched,
    bool LiveCapabilityMatched,
    bool RateLimitAndAuditAdmitted,
    bool LiveVersionMatched,
    bool LiveProviderMatched,
    bool LivePolicyMatched);

public sealed record ProjectRoomCommandManifest(
    int RoomId,
    string Subject,
    string SubjectVersion,
    string MessageId,
    string OwnerKey,
    string RecordId,
    string ActionId,
    string Contract,
    string ContractVersion,
    string AllowedCommandManifestStateCode,
    string CapabilityIdsDigest,
    string PolicyContentHashDigest,
    string ExpectedVersion,
    string AllowedMethod,
    string AllowedTunnel,
    string AllowedArguments,
    string AcceptedEvent,
    string RejectedEvent,
    string ErrorEvent,
    string AuditReceiptSpec,
    string IdempotencyKeyDigest,
    string ManifestPartsJson,
    ProjectRoomCommandLiveIds LiveIds);

public sealed record ProjectRoomEmailDecisionStatusResponse(
    int RoomId,
    ProjectRoomEmailDecisionCapability Capability,
    IReadOnlyList<ProjectRoomEmailDecisionStatusItem> Items);

/// <summary>
/// MessageReceivedProjectedUtc is a string rather than a DateTimeOffset, so its text passes through
/// unparsed.
/// </summary>
public sealed record ProjectRoomEmailDecisionReceiptRequest(
    string RequestId,
    string RouteActionId,
    string IdempotencyKey,
    string ActorKindCode,
    string ActorKey,
    string ActorSessionKey,
    string CommandSource,
    string? CallerProviderId,
    string? MailProviderId,
    string? AccountId,
    string? MessageId,
    string MessageReceivedProjectedUtc,
    string? MessageObservationHash,
    string Outcome,
    string? ReasonCode);

/// <summary>
/// A response missing ReceiptProcessedUtc or ExpiresUtc yields default(DateTimeOffset) for that
/// field.
/// </summary>
public sealed record ProjectRoomEmailDecisionReceiptResponse(
    string RequestId,
    int RoomId,
    string Outcome,
    string? ReasonCode,
    string? SelectedActionId,
    string? DispatchId,
    string? DeliveryStatus,
    DateTimeOffset ReceiptProcessedUtc,
    DateTimeOffset ExpiresUtc,
    string DeepLinkPath);

public sealed record ProjectRoomAgentTaskRequest(
    string IdempotencyKey,
    string AgentProviderId,
    string AgentRoute,
    string InputJson,
    IReadOnlyList<string> RequestedStepTitles);

public sealed record ProjectRoomAgentTaskStep(
    string StepId,
    string Title,
    string Summary,
    string Status,
    int Ordinal);

/// <summary>
/// Each step has its own Ordinal, so list order and Ordinal can disagree; nothing sorts them.
/// </summary>
public sealed record ProjectRoomAgentTask(
    string TaskId,
    int RoomId,
    string Kind,
    string Status,
    string? WorkflowInstanceId,
    string? MachineStateId,
    string RoomSourceRef,
    string WorkingSetId,
    string InputContentHash,
    string IdempotencyKey,
    string ActorKey,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<ProjectRoomAgentTaskStep> Steps);

public sealed record ProjectRoomAgentTaskSnapshot(
    int RoomId,
    int SchemaVersion,
    IReadOnlyList<ProjectRoomAgentTask> Tasks);

// Registers each record, the enum and List forms of several records, so calls such as
// ProjectRoomsJsonContext.Default.ListProjectRoomSummary run without reflection. Names are written
// in camelCase, so RecordAuthoritySnapshotVersion becomes "recordAuthoritySnapshotVersion", and
// matched case-insensitively on read. Metadata mode generates type metadata only, with no
// fast-path writer, and the source generator completes this partial class.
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
public sealed partial class ProjectRoomsJsonContext : JsonSerializerContext
{
}
