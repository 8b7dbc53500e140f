/*
 * Defines version 1 of the data contract for project rooms: room summaries, messages, snapshots,
 * rehydrate requests, room actions, the command manifest, email decision receipts and agent tasks.
 * Every type is a sealed class with init-only properties, so an instance is filled in once by an
 * object initializer or by the JSON deserializer. Defaults in the property initializers stay in
 * place whenever a field is absent from the incoming JSON. ProjectRoomsJsonContext at the end
 * generates System.Text.Json metadata for these types with camelCase names and case-insensitive
 * matching.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Stamps a payload with the contract version; the default comes from
/// ProjectRoomsCapabilityContract.Version. Envelopes and responses below create it with new(), so a
/// sender that sets nothing still reports that version.
/// </summary>
public sealed class ProjectRoomContractMetadata
{
    public string Version { get; init; } = ProjectRoomsCapabilityContract.Version;
}

/// <summary>
/// Feature flags for a room. Messages, Commands, LiveState and Snapshot default to true, while
/// Agents and EmailDecision default to false. A freshly constructed or sparsely populated
/// capability therefore turns the agent and email decision features off.
/// </summary>
public sealed class ProjectRoomCapability
{
    public bool Messages { get; init; } = true;
    public bool Commands { get; init; } = true;
    public bool LiveState { get; init; } = true;
    public bool Snapshot { get; init; } = true;
    public bool Agents { get; init; }
    public bool EmailDecision { get; init; }
}

public sealed class ProjectRoomSummary
{
    public int RoomId { get; init; }
    public string ProjectId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Topic { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>
    /// Theme is a double, not a string, so JSON must carry a number here; a quoted value fails to
    /// deserialize.
    /// </summary>
    public double Theme { get; init; }
    /// <summary>
    /// Status is nullable, unlike the other strings, so a missing status stays null instead of
    /// becoming an empty string.
    /// </summary>
    public string? Status { get; init; }
}

public sealed class ProjectRoomMessage
{
    public int RoomId { get; init; }
    public int MessageId { get; init; }
    public string Role { get; init; } = "";
    public string Text { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
    public string? ProductTag { get; init; }
    /// <summary>
    /// Typed as object, so System.Text.Json deserializes whatever the server sends here into a
    /// JsonElement rather than a concrete type; callers must inspect it themselves.
    /// </summary>
    public object? RoomActionsMeta { get; init; }
}

public sealed class ProjectRoomMessageSnapshot
{
    public int MessageId { get; init; }
    public string Role { get; init; } = "";
    public string Text { get; init; } = "";
    /// <summary>
    /// TextLength is a separate field that the deserializer never computes from Text, so it holds
    /// only what the sender supplied and is 0 when omitted.
    /// </summary>
    public int TextLength { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public string? ProductTag { get; init; }
    public object? RoomActionsMeta { get; init; }
}

/// <summary>
/// One display row in a snapshot. Source optionally links the row back to the message it was built
/// from and is null when the row has no backing message.
/// </summary>
public sealed class ProjectRoomRowSnapshot
{
    public string Kind { get; init; } = "";
    public string Id { get; init; } = "";
    public string Side { get; init; } = "";
    public string Text { get; init; } = "";
    public ProjectRoomMessageSnapshot? Source { get; init; }
}

/// <summary>
/// Describes one shortened field in a snapshot. It records which field and message were cut and the
/// length shown against the length before cutting; for example, VisibleLength 200 and
/// OriginalLength 1500 mean 1300 characters were left out.
/// </summary>
public sealed class ProjectRoomSnapshotTruncation
{
    public string Field { get; init; } = "";
    public int MessageId { get; init; }
    public int VisibleLength { get; init; }
    public int OriginalLength { get; init; }
}

public sealed class ProjectRoomSnapshot
{
    public int RoomId { get; init; }
    public string ProjectId { get; init; } = "";
    /// <summary>
    /// Channel defaults to "main" and State to "Idle", so a snapshot missing these fields reads as
    /// an idle main channel rather than as empty strings.
    /// </summary>
    public string Channel { get; init; } = "main";
    public string State { get; init; } = "Idle";
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
    public int TurnId { get; init; }
    public int LastRunMessageId { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public object? RoomActionsMeta { get; init; }
    public ProjectRoomMessageSnapshot? RecentMessage { get; init; }
    /// <summary>
    /// The collection expression makes both lists empty when the fields are absent from the JSON.
    /// An explicit null in the payload still overwrites them with null.
    /// </summary>
    public IReadOnlyList<ProjectRoomRowSnapshot> RecentRows { get; init; } = [];
    public IReadOnlyList<ProjectRoomSnapshotTruncation> Truncations { get; init; } = [];
}

/// <summary>
/// Identifies a casebook folder recommendation by session. Only SessionId is non-null; every path
/// and the confidence may be missing.
/// </summary>
public sealed class CasebookRecommendationIdentity
{
    public string SessionId { get; init; } = "";
    public string? RecommendedFolderPath { get; init; }
    public string? ParentFolderPath { get; init; }
    public string? CreateSubfolderPath { get; init; }
    public string? Confidence { get; init; }
}

public sealed class CasebookFeedProjectionIdentity
{
    public string? PurposeKey { get; init; }
    public string? FolderId { get; init; }
    public string? FolderPath { get; init; }
    public string? ParentFolderPath { get; init; }
    public string? SuggestedSubfolder { get; init; }
    public string? Confidence { get; init; }
    public string? Priority { get; init; }
    /// <summary>
    /// Freshness is a double and FollowUpRequests an int. Both default to 0 when absent, so an
    /// omitted value cannot be told apart from an explicit zero.
    /// </summary>
    public double Freshness { get; init; }
    public int FollowUpRequests { get; init; }
}

public sealed class ProjectRoomControlCenterIdentity
{
    /// <summary>
    /// Lane defaults to "general", and Problems defaults to an empty list, never null unless the
    /// payload sends null.
    /// </summary>
    public string Lane { get; init; } = "general";
    public string RecommendedNextAction { get; init; } = "";
    public IReadOnlyList<string> Problems { get; init; } = [];
    public string EnrichmentStatus { get; init; } = "";
}

/// <summary>
/// One changed item returned by a rehydrate call. ItemId is numeric, ItemToken is its string form,
/// and Created and Updated are both non-nullable and read as default(DateTimeOffset) when missing.
/// </summary>
public sealed class ProjectRoomRehydrateItem
{
    public int ItemId { get; init; }
    public string ItemToken { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? Direction { get; init; }
    public string? Status { get; init; }
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; init; }
}

/// <summary>
/// Asks the server to replay room changes. SinceUpdatedTicks is null when the client has no prior
/// position, and ExpectedProjectId is optional.
/// </summary>
public sealed class ProjectRoomRehydrateRequest
{
    public int RoomId { get; init; }
    public string? ExpectedProjectId { get; init; }
    public long? SinceUpdatedTicks { get; init; }
}

/// <summary>
/// NowUpdatedTicks is the position a client would send back as SinceUpdatedTicks on its next
/// request. When NeedsFullResync is true, Items alone do not bring the client up to date.
/// </summary>
public sealed class ProjectRoomRehydrateResult
{
    public string ProjectId { get; init; } = "";
    public int RoomId { get; init; }
    public long NowUpdatedTicks { get; init; }
    public bool NeedsFullResync { get; init; }
    public IReadOnlyList<ProjectRoomRehydrateItem> Items { get; init; } = [];
}

/// <summary>
/// Bilingual text. The JsonPropertyName attributes override the camelCase policy, so the JSON keys
/// are exactly "en" and "tr". English is required, so deserializing an object without "en" throws a
/// JsonException, while a missing "tr" leaves Turkish null.
/// </summary>
public sealed class RoomActionLocalizedText
{
    [JsonPropertyName("en")]
    public required string English { get; init; }
    [JsonPropertyName("tr")]
    public string? Turkish { get; init; }
}

/// <summary>
/// Both members are required, so any construction, including the default in RoomActionEnvelope,
/// must set Kind and TargetId together.
/// </summary>
public sealed class RoomActionScope
{
    public required string Kind { get; init; }
    public required string TargetId { get; init; }
}

public sealed class RoomActionDisabledReason
{
    public required string Code { get; init; }
    public required RoomActionLocalizedText Reason { get; init; }
}

/// <summary>
/// Audit trail for an action. All three members are required, so JSON missing any of them fails to
/// deserialize.
/// </summary>
public sealed class RoomActionAudit
{
    public required string Reason { get; init; }
    public required string CreatedBy { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
}

/// <summary>
/// A single actionable item shown in a room. Id, Kind, Title, Meaning, CreatedBy, CreatedUtc and
/// Audit are required; everything else falls back to an available, enabled action scoped to the
/// room as a whole.
/// </summary>
public sealed class RoomActionEnvelope
{
    public ProjectRoomContractMetadata Contract { get; init; } = new();
    public required string Id { get; init; }
    public int RoomId { get; init; }
    /// <summary>
    /// The default scope is Kind "room" with an empty TargetId. An object initializer is needed
    /// here because RoomActionScope has required members.
    /// </summary>
    public RoomActionScope Scope { get; init; } = new() { Kind = "room", TargetId = "" };
    public required string Kind { get; init; }
    public required RoomActionLocalizedText Title { get; init; }
    public required RoomActionLocalizedText Meaning { get; init; }
    public RoomActionEnvelopeState State { get; init; } = RoomActionEnvelopeState.Available;
    public ProjectRoomCapabilityMode CapabilityMode { get; init; } = ProjectRoomCapabilityMode.Available;
    /// <summary>
    /// Enabled and DisabledReason are independent fields; nothing here clears one when the other is
    /// set.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public RoomActionDisabledReason? DisabledReason { get; init; }
    public string? DeepLinkPath { get; init; }
    public string? SupersededBy { get; init; }
    public string? MergedInto { get; init; }
    public required string CreatedBy { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    /// <summary>
    /// ExpiresUtc is null when the action has no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public required RoomActionAudit Audit { get; init; }
}

public sealed class ProjectRoomCommandArgument
{
    public string Name { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Kind defaults to "free_text", and Choices to an empty list, when the manifest omits them.
    /// </summary>
    public string Kind { get; init; } = "free_text";
    public bool Required { get; init; }
    public string? DefaultValue { get; init; }
    public IReadOnlyList<string> Choices { get; init; } = [];
}

public sealed class ProjectRoomCommandDefinition
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Name, Usage and Description are required, while Id may be omitted and defaults to an empty
    /// string.
    /// </summary>
    public required string Name { get; init; }
    public required string Usage { get; init; }
    public required string Description { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = [];
    public IReadOnlyList<ProjectRoomCommandArgument> Arguments { get; init; } = [];
    public bool RequiresArgument { get; init; }
    /// <summary>
    /// Route defaults to "room.command" and ResponseKind to "system".
    /// </summary>
    public string Route { get; init; } = "room.command";
    public string ResponseKind { get; init; } = "system";
    public int AutoDismissSeconds { get; init; }
    /// <summary>
    /// BubbleMaxChars defaults to 900 when the manifest omits it, and AutoDismissSeconds defaults
    /// to 0.
    /// </summary>
    public int BubbleMaxChars { get; init; } = 900;
    public bool AffectsLiveState { get; init; }
}

/// <summary>
/// Each property holds the id string for one live view, and each defaults to its snake_case name,
/// such as "next_task". A manifest only needs to send the ids it changes.
/// </summary>
public sealed class ProjectRoomCommandLiveIds
{
    public string Roster { get; init; } = "roster";
    public string View { get; init; } = "view";
    public string NextTask { get; init; } = "next_task";
    public string NextRisk { get; init; } = "next_risk";
    public string NextDecision { get; init; } = "next_decision";
    public string NextAction { get; init; } = "next_action";
    public string RecentImportant { get; init; } = "recent_important";
}

public sealed class ProjectRoomCommandManifest
{
    public ProjectRoomCommandLiveIds LiveIds { get; init; } = new();
    /// <summary>
    /// The default view id "roster" matches the default of LiveIds.Roster, so an empty manifest
    /// opens on the roster view.
    /// </summary>
    public string DefaultViewId { get; init; } = "roster";
    public IReadOnlyList<ProjectRoomCommandDefinition> Commands { get; init; } = [];
}

public sealed class ProjectRoomEmailDecisionCapability
{
    /// <summary>
    /// The parameterless defaults allow accept, defer, reject, continue and ask question, and deny
    /// decline, fix and retry, and request changes.
    /// </summary>
    public bool CanAccept { get; init; } = true;
    public bool CanDefer { get; init; } = true;
    public bool CanDecline { get; init; }
    public bool CanReject { get; init; } = true;
    public bool CanFixAndRetry { get; init; }
    public bool CanContinue { get; init; } = true;
    public bool CanAskQuestion { get; init; } = true;
    public bool CanRequestChanges { get; init; }

    /// <summary>
    /// Derives the permissions from a room capability. Five permissions follow the EmailDecision
    /// flag, and decline, fix and retry, and request changes are always false whatever the input.
    /// For example, a default ProjectRoomCapability has EmailDecision false, so every permission
    /// comes out false, whereas new() alone would allow five of them.
    /// </summary>
    public static ProjectRoomEmailDecisionCapability From(ProjectRoomCapability capability)
        => new()
        {
            CanAccept = capability.EmailDecision,
            CanDefer = capability.EmailDecision,
            CanDecline = false,
            CanReject = capability.EmailDecision,
            CanFixAndRetry = false,
            CanContinue = capability.EmailDecision,
            CanAskQuestion = capability.EmailDecision,
            CanRequestChanges = false,
        };
}

/// <summary>
/// Defaults describe a disabled classifier with classification "unknown", recommended response
/// "continue" and confidence 0. A receipt without a candidate still reads as "no result".
/// </summary>
public sealed class ProjectRoomEmailDecisionLlmCandidate
{
    public string Status { get; init; } = "disabled";
    public string Reason { get; init; } = "No LLM classifier result is available for this receipt.";
    public string Classification { get; init; } = "unknown";
    public string RecommendedResponse { get; init; } = "continue";
    public double Confidence { get; init; }
    public int SourceMessageId { get; init; }
    public DateTimeOffset? GeneratedUtc { get; init; }
}

public sealed class ProjectRoomEmailDecisionReceiptRequest
{
    public int MessageId { get; init; }
    public string ProjectId { get; init; } = "";
    /// <summary>
    /// IdempotencyKey, Response and ClientSessionId are nullable in the request. The response types
    /// below turn these into non-null strings with defaults.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public string? Response { get; init; }
    public string? ClientSessionId { get; init; }
}

public sealed class ProjectRoomEmailDecisionReceiptResponse
{
    public ProjectRoomContractMetadata Contract { get; init; } = new();
    public int MessageId { get; init; }
    public string ReceiptId { get; init; } = "";
    /// <summary>
    /// Status defaults to "recorded" and Response to "continue" when the server omits them. The
    /// status item type uses empty-string defaults for these two fields instead.
    /// </summary>
    public string Status { get; init; } = "recorded";
    public string Response { get; init; } = "continue";
    public string VerdictRaw { get; init; } = "";
    public string IdempotencyKey { get; init; } = "";
    public string FeedbackItemId { get; init; } = "";
    public int FeedbackItemStatus { get; init; }
    public DateTimeOffset ReceiptTimestampUtc { get; init; }
    /// <summary>
    /// DecisionTimestampUtc stays null until a decision exists, while ReceiptTimestampUtc is
    /// non-nullable and reads as default(DateTimeOffset) if omitted.
    /// </summary>
    public DateTimeOffset? DecisionTimestampUtc { get; init; }
    public string DeepLinkPath { get; init; } = "";
    /// <summary>
    /// Capabilities defaults to the parameterless permission set, not to
    /// ProjectRoomEmailDecisionCapability.From, so an omitted field allows five actions.
    /// </summary>
    public ProjectRoomEmailDecisionCapability Capabilities { get; init; } = new();
    public ProjectRoomEmailDecisionLlmCandidate? LlmCandidate { get; init; }
}

public sealed class ProjectRoomEmailDecisionStatusItem
{
    public int MessageId { get; init; }
    public string ReceiptId { get; init; } = "";
    public string Status { get; init; } = "";
    public string Response { get; init; } = "";
    public string VerdictRaw { get; init; } = "";
    public string IdempotencyKey { get; init; } = "";
    public string FeedbackItemId { get; init; } = "";
    public int FeedbackItemStatus { get; init; }
    public DateTimeOffset ReceiptTimestampUtc { get; init; }
    public DateTimeOffset? DecisionTimestampUtc { get; init; }
    public string DeepLinkPath { get; init; } = "";
    public ProjectRoomEmailDecisionCapability Capabilities { get; init; } = new();
}

/// <summary>
/// Receipts defaults to an empty list when the field is absent.
/// </summary>
public sealed class ProjectRoomEmailDecisionStatusResponse
{
    public ProjectRoomContractMetadata Contract { get; init; } = new();
    public IReadOnlyList<ProjectRoomEmailDecisionStatusItem> Receipts { get; init; } = [];
}

public sealed class ProjectRoomAgentTaskRequest
{
    public string ProjectId { get; init; } = "";
    public int AnchorMessageId { get; init; }
    public string Title { get; init; } = "";
    public string Task { get; init; } = "";
    public string? Requester { get; init; }
    public string? Kind { get; init; }
    public string? Lane { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// AgentIndex defaults to -1 in the request, whereas ProjectRoomAgentTask.AgentIndex defaults
    /// to 0, so an unset request value is distinguishable from index 0.
    /// </summary>
    public int AgentIndex { get; init; } = -1;
    /// <summary>
    /// Route and RoomAgentAction are untyped and pass through serialization as whatever object the
    /// caller sets, coming back as JsonElement when deserialized.
    /// </summary>
    public object? Route { get; init; }
    public object? RoomAgentAction { get; init; }
}

public sealed class ProjectRoomAgentTaskStep
{
    public string Title { get; init; } = "";
    public string Intent { get; init; } = "";
    public string Kind { get; init; } = "";
    /// <summary>
    /// Status defaults to "queued", and Progress and DurationMs to 0.
    /// </summary>
    public string Status { get; init; } = "queued";
    public int Progress { get; init; }
    public int DurationMs { get; init; }
    public string Result { get; init; } = "";
}

public sealed class ProjectRoomAgentTask
{
    public int TaskId { get; init; }
    public int RoomId { get; init; }
    public string ProjectId { get; init; } = "";
    public int AnchorMessageId { get; init; }
    public string? AnchorMessageToken { get; init; }
    public string Title { get; init; } = "";
    public string Task { get; init; } = "";
    public string Requester { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Intent { get; init; } = "";
    public string Lane { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Status { get; init; } = "";
    public int AgentIndex { get; init; }
    public int Progress { get; init; }
    public int DurationMs { get; init; }
    public string? Evidence { get; init; }
    public string? Changed { get; init; }
    public IReadOnlyList<ProjectRoomAgentTaskStep> Steps { get; init; } = [];
    public object? Route { get; init; }
    public object? RoomAgentAction { get; init; }
    public object? Feedback { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    /// <summary>
    /// DeliveredUtc and ClosedUtc stay null until those events occur; CreatedUtc and UpdatedUtc are
    /// always present.
    /// </summary>
    public DateTimeOffset? DeliveredUtc { get; init; }
    public DateTimeOffset? ClosedUtc { get; init; }
}

public sealed class ProjectRoomAgentTaskSnapshot
{
    public ProjectRoomContractMetadata Contract { get; init; } = new();
    public int RoomId { get; init; }
    public string ProjectId { get; init; } = "";
    public IReadOnlyList<ProjectRoomAgentTask> Tasks { get; init; } = [];
}

// Source-generated serializer context. Metadata mode generates type information that serves both
// serialization and deserialization, and case-insensitive matching accepts keys in any casing.
// Top-level collections are registered only as List<T>, so another root collection type, or any
// new root type, needs its own JsonSerializable attribute before it can be passed through this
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
