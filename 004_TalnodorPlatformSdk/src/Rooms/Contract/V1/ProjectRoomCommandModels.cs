/*
 * Immutable records carry a room's evaluated capability, its summary and a single message; because
 * the properties are init-only, a changed value needs a new instance made with a with expression.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomCapability
{
    public int RoomId { get; init; }
    /// <summary>
    /// Mode falls back to ReadOnlySafe, and ReasonCodes and PolicyVersion fall back to empty, when
    /// a creator leaves them unset.
    /// </summary>
    public ProjectRoomCapabilityMode Mode { get; init; } = ProjectRoomCapabilityMode.ReadOnlySafe;
    public DateTimeOffset EvaluatedUtc { get; init; }
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public string PolicyVersion { get; init; } = "";
}

public sealed record ProjectRoomSummary
{
    public int Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Unlike Name, these strings have no initializer and stay null when an object initializer
    /// omits them.
    /// </summary>
    public string Description { get; init; }
    public string IconEmoji { get; init; }
    public string AccentColor { get; init; }
    public bool IsProject { get; init; }
    public string Category { get; init; }
    public bool IsMember { get; init; }
    public int MemberCount { get; init; }
    public bool IsInvitationOnly { get; init; }
    public bool IsPasswordProtected { get; init; }
}

public sealed record ProjectRoomMessage
{
    public long Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Content { get; init; }
    public DateTimeOffset SentAtUtc { get; init; }
    public bool IsSimpleChat { get; init; }
    public bool IsSystem { get; init; }
    public bool IsMemberOnly { get; init; }
}
