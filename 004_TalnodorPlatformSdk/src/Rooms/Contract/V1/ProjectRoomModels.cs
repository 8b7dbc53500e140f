/*
 * Defines the version 1 wire models for a project room. There is a message-only snapshot and a
 * full snapshot that bundles the room summary, capability, messages, rows, actions and truncation
 * notes. A fixed set of presentation state strings is also listed. The JSON converters read and
 * write enums by exact member name. A value they cannot match is mapped to a per-enum fallback
 * rather than throwing, so unknown values degrade instead of breaking deserialization. Each
 * concrete converter only chooses that fallback.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomMessageSnapshot
{
    public required ProjectRoomContractMetadata Contract { get; init; }
    public int RoomId { get; init; }
    public required string RoomName { get; init; }
    public bool IsProject { get; init; }
    public bool IsMember { get; init; }
    public IReadOnlyList<ProjectRoomMessage> Messages { get; init; } = [];
}
public sealed record ProjectRoomRowSnapshot
{
    public long RowId { get; init; }
    public long? MessageId { get; init; }
    public int SourceVersion { get; init; }
    public required string Presentation { get; init; }
    public string? ProjectSlug { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public CasebookFeedProjectionIdentity? FeedProjection { get; init; }
}

public sealed record ProjectRoomSnapshotTruncation
{
    public required string Section { get; init; }
    public int Returned { get; init; }
    public int Ceiling { get; init; }
}

public sealed record ProjectRoomSnapshot
{
    public required ProjectRoomContractMetadata Contract { get; init; }
    public DateTimeOffset GeneratedUtc { get; init; }
    public required ProjectRoomSummary Room { get; init; }
    public required ProjectRoomCapability Capability { get; init; }
    /// <summary>
    /// These lists start as empty collections, so an initializer or JSON payload that omits them
    /// leaves an empty list rather than null.
    /// </summary>
    public IReadOnlyList<ProjectRoomMessage> Messages { get; init; } = [];
    public IReadOnlyList<ProjectRoomRowSnapshot> Rows { get; init; } = [];
    public IReadOnlyList<RoomActionEnvelope> Actions { get; init; } = [];
    public IReadOnlyList<ProjectRoomSnapshotTruncation> Truncation { get; init; } = [];
}

public static class ProjectRoomPresentationStates
{
    public const string Queued = "queued";
    public const string Held = "held";
    public const string Paused = "paused";
    public const string Working = "working";
    public const string Retrying = "retrying";
    public const string RetryScheduled = "retry-scheduled";
    public const string NeedsSetup = "needs-setup";
    public const string Inbox = "inbox";
    public const string InboxScheduled = "inbox-scheduled";
    public const string SkippedByYou = "skipped-by-you";
    public const string NotProjectWork = "not-project-work";
    public const string PolicyRefused = "policy-refused";
    public const string MessageGone = "message-gone";
    public const string Filed = "filed";
    public const string Cleaned = "cleaned";
    public const string Proposed = "proposed";
    public const string AwaitingLearn = "awaiting-learn";
    public const string Learned = "learned";
    public const string Completed = "completed";
    public const string Failed = "failed";

    /// <summary>
    /// There are twenty constants, kept in declaration order, and the list is not built from them
    /// automatically, so a new state constant must be added here as well.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Queued, Held, Paused, Working, Retrying, RetryScheduled, NeedsSetup,
        Inbox, InboxScheduled, SkippedByYou, NotProjectWork, PolicyRefused,
        MessageGone, Filed, Cleaned, Proposed, AwaitingLearn, Learned,
        Completed, Failed
    ];
}

/// <summary>
/// The fallback doubles as the reading of anything unrecognized and as the replacement written for
/// undefined values, so it must itself be a defined member.
/// </summary>
internal abstract class SafeStringEnumJsonConverter<TEnum> : JsonConverter<TEnum>
    where TEnum : struct, Enum
{
    private readonly TEnum fallback;

    protected SafeStringEnumJsonConverter(TEnum fallback)
    {
        this.fallback = fallback;
    }

    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            // Matching is case-sensitive, so "working" does not match a member named Working.
            // TryParse also accepts numeric text such as "42", and IsDefined rejects such a number
            // unless a member has that value.
            if (text is not null && Enum.TryParse<TEnum>(text, ignoreCase: false, out var parsed) && Enum.IsDefined(typeof(TEnum), parsed))
                return parsed;
        }
        else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
        {
            // Skip consumes the whole nested object or array so the reader ends on its closing
            // token. Without it, the serializer would find the remaining tokens unconsumed and
            // fail.
            reader.Skip();
        }
        // Numbers, booleans, null tokens, skipped containers and unmatched strings all end up
        // here.
        return fallback;
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        // An undefined value, such as an integer cast to the enum, is written as the fallback's
        // name, so everything written can be read back by Read.
        var safe = Enum.IsDefined(typeof(TEnum), value) ? value : fallback;
        writer.WriteStringValue(Enum.GetName(safe));
    }
}

internal sealed class ProjectRoomCapabilityModeJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCapabilityMode>
{
    /// <summary>
    /// An unrecognized capability mode reads as ReadOnlySafe. Every other converter below falls
    /// back to Unknown.
    /// </summary>
    public ProjectRoomCapabilityModeJsonConverter() : base(ProjectRoomCapabilityMode.ReadOnlySafe) { }
}

internal sealed class RoomActionEnvelopeStateJsonConverter : SafeStringEnumJsonConverter<RoomActionEnvelopeState>
{
    public RoomActionEnvelopeStateJsonConverter() : base(RoomActionEnvelopeState.Unknown) { }
}

internal sealed class ProjectRoomCommandScopeJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandScope>
{
    public ProjectRoomCommandScopeJsonConverter() : base(ProjectRoomCommandScope.Unknown) { }
}

internal sealed class ProjectRoomCommandReversibilityJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandReversibility>
{
    public ProjectRoomCommandReversibilityJsonConverter() : base(ProjectRoomCommandReversibility.Unknown) { }
}

internal sealed class ProjectRoomCommandArgumentKindJsonConverter : SafeStringEnumJsonConverter<ProjectRoomCommandArgumentKind>
{
    public ProjectRoomCommandArgumentKindJsonConverter() : base(ProjectRoomCommandArgumentKind.Unknown) { }
}
