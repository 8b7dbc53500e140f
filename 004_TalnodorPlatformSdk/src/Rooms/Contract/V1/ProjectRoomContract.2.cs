/*
 * Defines the version-1 room contract as schema text, hashes it with SHA-256 into two
 * fingerprints, and checks a peer's metadata against them; it also holds fixed size bounds and a
 * field routing table for room-ask requests. The full fingerprint covers structural plus
 * vocabulary text, while the structural fingerprint covers only the type-and-field list, so
 * IsStructurallyCompatible can accept peers whose vocabulary differs. Metadata packages both
 * fingerprints with Version and SchemaId, the same values the two checks compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Client-observable version of the human room snapshot and action grammar.
/// It intentionally names no persistence type, repository, cursor object,
/// provider, user identifier, transport, or model implementation. The fingerprint
/// is recomputed from the canonical schema text so the <c>sha256:...</c> string
/// constant cannot drift from that text.
/// </summary>
public static class ProjectRoomContract
{
    /// <summary>
    /// Both checks require exact matches on Version and on SchemaId (ordinal, case-sensitive), so
    /// bumping either makes metadata built under the old values fail IsCurrent and
    /// IsStructurallyCompatible.
    /// </summary>
    public const int Version = 1;
    public const string SchemaId = "talnodor.project-rooms.v1";

    /// <summary>
    /// Each group is a type name with its field list in parentheses, and "|" separates the groups;
    /// the final requiredMetadata group names the types that carry contract metadata. Any character
    /// change, including spacing or order, alters both fingerprints because both hashes read this
    /// text.
    /// </summary>
    internal const string StructuralSchema =
        "ProjectRoomContractMetadata(required:contractVersion,schemaId,schemaFingerprint)|ProjectRoomCapability(roomId,mode,evaluatedUtc,reasonCodes,policyVersion)|ProjectRoomSummary(id,name,description,iconEmoji,accentColor,isProject,category,isMember,memberCount,isInvitationOnly,isPasswordProtected)|ProjectRoomMessage(id,displayName,content,sentAtUtc,isSimpleChat,isSystem,isMemberOnly)|ProjectRoomMessageSnapshot(contract,roomId,roomName,isProject,isMember,messages)|ProjectRoomRowSnapshot(rowId,messageId,sourceVersion,presentation,projectSlug,updatedUtc,feedProjection)|ProjectRoomSnapshotTruncation(section,returned,ceiling)|ProjectRoomSnapshot(contract,generatedUtc,room,capability,messages,rows,actions,truncation)|CasebookRecommendationIdentity(schemaVersion,id,policyVersion,contextVersion,revision,persistedInCasebook)|CasebookFeedProjectionIdentity(feedItemId,revision,sourceVersion,sourceContentHash,persistedInCasebook,recommendationPersistedInCasebook,recommendationSet)|RoomActionLocalizedText(en,tr)|RoomActionScope(kind,targetId)|RoomActionDisabledReason(code,en,tr)|RoomActionAudit(rowIds,proxyRequestId)|RoomActionEnvelope(contract,id,roomId,scope,kind,title,meaning,state,capabilityMode,enabled,disabledReason,deepLinkPath,supersededBy,mergedInto,createdBy,createdUtc,expiresUtc,audit)|ProjectRoomCommandArgument(name,kind,required)|ProjectRoomCommandDefinition(id,title,meaning,scope,arguments,reversibility,planEligible,enabled,disabledReasonCode)|ProjectRoomCommandLiveIds(rowIds,projectSlugs,relationKinds,relationIds)|ProjectRoomCommandManifest(contract,manifestVersion,roomId,capabilityMode,generatedUtc,entityTag,commands,liveIds)|requiredMetadata(ProjectRoomMessageSnapshot,ProjectRoomSnapshot,RoomActionEnvelope,ProjectRoomCommandManifest)";

    // Text constants must not be normalized, reordered, or wrapped. Change
    // SchemaId when the executable semantics of this text change.
    internal const string VocabularySchema =
        "|capabilityModes(Full,DegradedQueued,ProvisionalLocal,ReadOnlySafe)|actionStates(Unknown,Proposed,Available,Executing,Completed,Dismissed,Superseded,MergedInto,Expired)|actionScopeKinds(proposal,row,project,command,admin)|commandScopes(Unknown,Row,Project)|commandReversibility(Unknown,Safe,Versioned,Destructive)|commandArgumentKinds(Unknown,RowId,ProjectSlug,Text,VersionNo,RelationKind,RelationId)|commandIds(categorize,notnew,retry,clean,alter,restore,link,unlink,propose,recatall,recheckall,cleanall,notwork,chatonly,rejectproposal)|rowPresentation(queued,held,paused,working,retrying,retry-scheduled,needs-setup,inbox,inbox-scheduled,skipped-by-you,not-project-work,policy-refused,message-gone,filed,cleaned,proposed,awaiting-learn,learned,completed,failed)|requiredCasebookFeatures(encrypted-local-feed,shared-lens-v1,current-feed-lens,raw-feed-history)";

    /// <summary>
    /// VocabularySchema starts with "|", so plain concatenation yields one pipe-separated list;
    /// being const, the join happens at compile time.
    /// </summary>
    internal const string CanonicalSchema =
        StructuralSchema + VocabularySchema;

    /// <summary>
    /// Computed once at type initialization from constants only, so initializer order cannot affect
    /// the value and every read returns the same string.
    /// </summary>
    public static string SchemaFingerprint { get; } = ComputeSchemaFingerprint();
    public static string StructuralFingerprint { get; } =
        ComputeStructuralFingerprint();

    /// <summary>
    /// Builds a new metadata object on every read rather than sharing one instance.
    /// </summary>
    public static ProjectRoomContractMetadata Metadata =>
        new()
        {
            ContractVersion = Version,
            SchemaId = SchemaId,
            SchemaFingerprint = SchemaFingerprint,
            StructuralFingerprint = StructuralFingerprint,
        };

    /// <summary>
    /// StructuralFingerprint is not read here: a peer is current only when the fingerprint over the
    /// full canonical text, vocabulary included, matches. Null metadata yields false.
    /// </summary>
    public static bool IsCurrent(ProjectRoomContractMetadata? metadata) =>
        metadata is not null &&
        metadata.ContractVersion == Version &&
        string.Equals(metadata.SchemaId, SchemaId, StringComparison.Ordinal) &&
        string.Equals(metadata.SchemaFingerprint, SchemaFingerprint,
            StringComparison.Ordinal);

    /// <summary>
    /// When the peer sends a structural fingerprint, only that one is compared, so a vocabulary
    /// change such as a new command id still passes. When it is null or empty, the check falls back
    /// to IsCurrent; for example, a peer with no structural fingerprint and a different full
    /// fingerprint returns false even if its structure matches.
    /// </summary>
    public static bool IsStructurallyCompatible(
        ProjectRoomContractMetadata? metadata) =>
        metadata is not null &&
        metadata.ContractVersion == Version &&
        string.Equals(metadata.SchemaId, SchemaId, StringComparison.Ordinal) &&
        (string.IsNullOrEmpty(metadata.StructuralFingerprint)
            ? IsCurrent(metadata) // old full-text consumers remain current-only
            : string.Equals(metadata.StructuralFingerprint, StructuralFingerprint,
                StringComparison.Ordinal));

    internal static string ComputeSchemaFingerprint()
    {
        // SHA-256 yields 32 bytes, which become 64 hex digits. ToHexString emits uppercase, so the
        // result is lowered, giving "sha256:" plus 64 lowercase digits, 71 characters that the
        // ordinal comparisons must match exactly.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalSchema));
        return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    internal static string ComputeStructuralFingerprint()
    {
        // Same encoding as the full fingerprint but over StructuralSchema only, so editing
        // VocabularySchema leaves this value unchanged.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(StructuralSchema));
        return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

/// <summary>
/// Shared Room ↔ Casebook integration requirements. They name the frozen
/// Casebook features and no storage layout.
/// </summary>
public static class ProjectRoomIntegrationRequirements
{
    /// <summary>
    /// These literals repeat the requiredCasebookFeatures group of VocabularySchema but are
    /// separate strings; editing one here changes no fingerprint, so the two must be kept equal by
    /// hand.
    /// </summary>
    public const string EncryptedLocalFeed = "encrypted-local-feed";
    public const string SharedLensV1 = "shared-lens-v1";
    public const string CurrentFeedLens = "current-feed-lens";
    public const string RawFeedHistory = "raw-feed-history";

    public static IReadOnlyList<string> RequiredCasebookFeatures { get; } =
        [
            EncryptedLocalFeed,
            SharedLensV1,
            CurrentFeedLens,
            RawFeedHistory,
        ];
}

/// <summary>Semantic and forwarding contract for a Room-owned room-ask request.</summary>
public static class ProjectRoomAskWireContract
{
    // Transport/storage bounds enforced before any provider or executor call.
    public const int MaxProtectedTerms = 60;
    /// <summary>
    /// Worked ceiling: 60 terms of at most 100 characters each allow up to 6,000 characters of
    /// protected terms per request.
    /// </summary>
    public const int MaxProtectedTermChars = 100;
    public const int MaxRoomNameChars = 100;
    public const int MaxRoomDescriptionChars = 500;
    public const int MaxRoomCategoryChars = 50;
    public const int MaxRoomBriefChars = 1500;
    public const int MaxProjectBriefChars = 600;
    public const int MaxContextNotes = 6;
    /// <summary>
    /// Six notes of up to 2,000 characters give a context-note ceiling of 12,000 characters.
    /// </summary>
    public const int MaxContextNoteChars = 2000;
    public const int MaxOrganizerHintSiblings = 12;
    public const int MaxOrganizeInboxRows = 40;
    public const int MaxOrganizeProjects = 24;
    /// <summary>
    /// With 40 inbox rows at 400 characters each, organize row text tops out at 16,000 characters,
    /// apart from sample texts.
    /// </summary>
    public const int MaxOrganizeRowTextChars = 400;
    public const int MaxOrganizeSampleTexts = 3;
    public const int MaxOrganizeSampleChars = 200;
    public const int MaxOrganizeOpenProposals = 8;

    /// <summary>
    /// Of the 35 entries, 30 are routed Forward, one (requestedScopes) is LegacyChatOnly and four
    /// (sessionId, chainKey, appOrigin, scope) are SessionLaneOwned. The anonymize entry alone sets
    /// ProviderName, as "anonymizationEnabled".
    /// </summary>
    public static IReadOnlyList<ProjectRoomAskField> Fields { get; } =
        [
            new("subject", ProjectRoomAskFieldRoute.Forward),
            new("displayName", ProjectRoomAskFieldRoute.Forward),
            new("role", ProjectRoomAskFieldRoute.Forward),
            new("text", ProjectRoomAskFieldRoute.Forward),
            new("requestedMode", ProjectRoomAskFieldRoute.Forward),
            new("requestedScopes", ProjectRoomAskFieldRoute.LegacyChatOnly),
            new("sessionId", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new("chainKey", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new("appOrigin", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new("scope", ProjectRoomAskFieldRoute.SessionLaneOwned),
            new("kind", ProjectRoomAskFieldRoute.Forward),
            new("jobType", ProjectRoomAskFieldRoute.Forward),
            new("roomId", ProjectRoomAskFieldRoute.Forward),
            new("rowId", ProjectRoomAskFieldRoute.Forward),
            new("observedAt", ProjectRoomAskFieldRoute.Forward),
            new("sourceVersion", ProjectRoomAskFieldRoute.Forward),
            new("sourceContentHash", ProjectRoomAskFieldRoute.Forward),
            new("projects", ProjectRoomAskFieldRoute.Forward),
            new("recentRows", ProjectRoomAskFieldRoute.Forward),
            new("modelPreference", ProjectRoomAskFieldRoute.Forward),
            new("anonymize", ProjectRoomAskFieldRoute.Forward,
                ProviderName: "anonymizationEnabled"),
            new("hintRowIds", ProjectRoomAskFieldRoute.Forward),
            new("promptSessionId", ProjectRoomAskFieldRoute.Forward),
            new("promptContext", ProjectRoomAskFieldRoute.Forward),
            new("idempotencyKey", ProjectRoomAskFieldRoute.Forward),
            new("actionVocabulary", ProjectRoomAskFieldRoute.Forward),
            new("readVocabulary", ProjectRoomAskFieldRoute.Forward),
            new("roomName", ProjectRoomAskFieldRoute.Forward),
            new("roomDescription", ProjectRoomAskFieldRoute.Forward),
            new("roomCategory", ProjectRoomAskFieldRoute.Forward),
            new("roomBrief", ProjectRoomAskFieldRoute.Forward),
            new("contextNotes", ProjectRoomAskFieldRoute.Forward),
            new("organizerHint", ProjectRoomAskFieldRoute.Forward),
            new("organize", ProjectRoomAskFieldRoute.Forward),
            new("protectedTerms", ProjectRoomAskFieldRoute.Forward),
        ];

    public static IReadOnlyList<string> RecentRowFields { get; } =
        ["rowId", "text", "projectSlug", "status", "updatedUtc"];

    public static IReadOnlyList<string> ProjectFields { get; } =
        ["slug", "name", "description", "keywords", "cloudAllowance",
            "pending", "brief"];

    public static IReadOnlyList<string> ContextNoteFields { get; } =
        ["kind", "text"];

    public static IReadOnlyList<string> ContextNoteKinds { get; } =
        ["casebook-brief", "feed-facts", "live-state", "related"];

    /// <summary>
    /// Built once from Fields in table order, taking each Forward entry's EffectiveProxyName, which
    /// gives 30 names with the table above. Static property initializers run in declaration order,
    /// so moving this above Fields would make it read a null list. The array is wrapped read-only,
    /// so the list cannot be changed through this property.
    /// </summary>
    public static IReadOnlyList<string> ForwardedProxyNames { get; } =
        Array.AsReadOnly(Fields
            .Where(static field =>
                field.Route == ProjectRoomAskFieldRoute.Forward)
            .Select(static field => field.EffectiveProxyName)
            .ToArray());
}
