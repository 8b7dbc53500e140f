/*
 * Defines version 1 of the project room contract and how a peer's contract metadata is checked
 * against it. Two canonical text descriptions are hashed with SHA-256 when the type initializes:
 * StructuralSchema alone gives StructuralFingerprint, and StructuralSchema plus VocabularySchema
 * gives SchemaFingerprint. Metadata packages these values for sending. IsCurrent and
 * IsStructurallyCompatible compare a received record against them, and the second one tolerates
 * differences that are only in the vocabulary.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

/// <summary>
/// Versioned operational surface shared by Casebook and Chats.
/// Snapshots expose safe projections, never backing stores or process authority.
/// </summary>
public static class ProjectRoomContract
{
    public const int Version = 1;
    /// <summary>
    /// Both checks below compare this identifier with ordinal, case-sensitive equality, so any
    /// difference in it rejects the metadata.
    /// </summary>
    public const string SchemaId = "talnodor.project-rooms.v1";

    // Shape/field names only. Enum members deliberately live outside the
    // structural clients pin, so adding a reference-known capability/scope/
    // action member is a forward-compatible domain vocabulary change.
    internal const string StructuralSchema =
        "ProjectRoomContractMetadata(required:contractVersion,schemaId,schemaFingerprint)" +
        "|ProjectRoomCapability(roomId,mode,evaluatedUtc,reasonCodes,policyVersion)" +
        "|ProjectRoomSummary(id,name,description,iconEmoji,accentColor,isProject,category,isMember,memberCount,isInvitationOnly,isPasswordProtected)" +
        "|ProjectRoomMessage(id,displayName,content,sentAtUtc,isSimpleChat,isSystem,isMemberOnly)" +
        "|ProjectRoomMessageSnapshot(contract,roomId,roomName,isProject,isMember,messages)" +
        "|ProjectRoomRowSnapshot(rowId,messageId,sourceVersion,presentation,projectSlug,updatedUtc,feedProjection)" +
        "|ProjectRoomSnapshotTruncation(section,returned,ceiling)" +
        "|ProjectRoomSnapshot(contract,generatedUtc,room,capability,messages,rows,actions,truncation)" +
        "|CasebookRecommendationIdentity(schemaVersion,id,policyVersion,contextVersion,revision,persistedInCasebook)" +
        "|CasebookFeedProjectionIdentity(feedItemId,revision,sourceVersion,sourceContentHash,persistedInCasebook,recommendationPersistedInCasebook,recommendationSet)" +
        "|RoomActionLocalizedText(en,tr)|RoomActionScope(kind,targetId)|RoomActionDisabledReason(code,en,tr)" +
        "|RoomActionAudit(rowIds,proxyRequestId)" +
        "|RoomActionEnvelope(contract,id,roomId,scope,kind,title,meaning,state,capabilityMode,enabled,disabledReason,deepLinkPath,supersededBy,mergedInto,createdBy,createdUtc,expiresUtc,audit)" +
        "|ProjectRoomCommandArgument(name,kind,required)" +
        "|ProjectRoomCommandDefinition(id,title,meaning,scope,arguments,reversibility,planEligible,enabled,disabledReasonCode)" +
        "|ProjectRoomCommandLiveIds(rowIds,projectSlugs,relationKinds,relationIds)" +
        "|ProjectRoomCommandManifest(contract,manifestVersion,roomId,capabilityMode,generatedUtc,entityTag,commands,liveIds)" +
        "|requiredMetadata(ProjectRoomMessageSnapshot,ProjectRoomSnapshot,RoomActionEnvelope,ProjectRoomCommandManifest)";
    /// <summary>
    /// Starts with a pipe so that appending it to StructuralSchema keeps the same section
    /// separator. Any edit to this text, including adding a member, changes SchemaFingerprint but
    /// leaves StructuralFingerprint unchanged.
    /// </summary>
    internal const string VocabularySchema =
        "|capabilityModes(Full,DegradedQueued,ProvisionalLocal,ReadOnlySafe)" +
        "|actionStates(Unknown,Proposed,Available,Executing,Completed,Dismissed,Superseded,MergedInto,Expired)" +
        "|actionScopeKinds(proposal,row,project,command,admin)" +
        "|commandScopes(Unknown,Row,Project)|commandReversibility(Unknown,Safe,Versioned,Destructive)" +
        "|commandArgumentKinds(Unknown,RowId,ProjectSlug,Text,VersionNo,RelationKind,RelationId)" +
        "|commandIds(categorize,notnew,retry,clean,alter,restore,link,unlink,propose,recatall,recheckall,cleanall,notwork,chatonly,rejectproposal)" +
        "|rowPresentation(queued,held,paused,working,retrying,retry-scheduled,needs-setup,inbox,inbox-scheduled,skipped-by-you,not-project-work,policy-refused,message-gone,filed,cleaned,proposed,awaiting-learn,learned,completed,failed)" +
        "|requiredCasebookFeatures(encrypted-local-feed,shared-lens-v1,current-feed-lens,raw-feed-history)";
    internal const string CanonicalSchema =
        StructuralSchema + VocabularySchema;

    /// <summary>
    /// Both fingerprints are computed once per process and depend only on the const strings above,
    /// so changing even one character of those strings yields a different hash.
    /// </summary>
    public static string SchemaFingerprint { get; } = ComputeSchemaFingerprint();
    public static string StructuralFingerprint { get; } = ComputeStructuralFingerprint();

    /// <summary>
    /// Returns a new record on each read, carrying both fingerprints so a receiver can run either
    /// compatibility check.
    /// </summary>
    public static ProjectRoomContractMetadata Metadata =>
        new()
        {
            ContractVersion = Version,
            SchemaId = SchemaId,
            SchemaFingerprint = SchemaFingerprint,
            StructuralFingerprint = StructuralFingerprint
        };

    /// <summary>
    /// Exact match: the version, the schema id and the full fingerprint must all agree, and
    /// StructuralFingerprint is not consulted. Null metadata is never current.
    /// </summary>
    public static bool IsCurrent(ProjectRoomContractMetadata? metadata) =>
        metadata is not null &&
        metadata.ContractVersion == Version &&
        string.Equals(metadata.SchemaId, SchemaId, StringComparison.Ordinal) &&
        string.Equals(metadata.SchemaFingerprint, SchemaFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// The version and schema id must still match exactly. If the sender included a structural
    /// fingerprint, only that hash is compared. For example, a peer whose vocabulary gained a new
    /// command id has a different SchemaFingerprint but the same StructuralFingerprint, so it
    /// passes here but fails IsCurrent. When the structural fingerprint is null or empty, the check
    /// falls back to IsCurrent.
    /// </summary>
    public static bool IsStructurallyCompatible(ProjectRoomContractMetadata? metadata) =>
        metadata is not null &&
        metadata.ContractVersion == Version &&
        string.Equals(metadata.SchemaId, SchemaId, StringComparison.Ordinal) &&
        (string.IsNullOrEmpty(metadata.StructuralFingerprint)
            ? IsCurrent(metadata)
            : string.Equals(
                metadata.StructuralFingerprint,
                StructuralFingerprint,
                StringComparison.Ordinal));

    internal static string ComputeSchemaFingerprint()
    {
        // Produces "sha256:" followed by 64 lowercase hex characters; the lowercasing matters
        // because the comparisons are ordinal.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalSchema));
        return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    internal static string ComputeStructuralFingerprint()
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(StructuralSchema));
        return "sha256:" + Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

/// <summary>
/// These strings also appear as literal text inside VocabularySchema, and the two are not linked,
/// so renaming a constant here leaves the fingerprint text unchanged.
/// </summary>
public static class ProjectRoomIntegrationRequirements
{
    public const string EncryptedLocalFeed = "encrypted-local-feed";
    public const string SharedLensV1 = "shared-lens-v1";
    public const string CurrentFeedLens = "current-feed-lens";
    public const string RawFeedHistory = "raw-feed-history";

    /// <summary>
    /// Ordered capabilities Chats requires from Casebook before rendering the
    /// mandatory Feed Lens. Casebook is the single owner of this constant.
    /// </summary>
    public static IReadOnlyList<string> RequiredCasebookFeatures { get; } =
        Array.AsReadOnly([
            EncryptedLocalFeed,
            SharedLensV1,
            CurrentFeedLens,
            RawFeedHistory
        ]);
}

/// <summary>
/// The contract identity exchanged between peers. Every object initializer must set the three
/// required members, while StructuralFingerprint is optional.
/// </summary>
public sealed record ProjectRoomContractMetadata
{
    public required int ContractVersion { get; init; }
    public required string SchemaId { get; init; }
    public required string SchemaFingerprint { get; init; }
    /// <summary>
    /// Null or empty makes IsStructurallyCompatible fall back to the stricter IsCurrent comparison.
    /// </summary>
    public string? StructuralFingerprint { get; init; }
}
