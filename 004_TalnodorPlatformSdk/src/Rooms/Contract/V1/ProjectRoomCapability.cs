/*
 * Records one project room's evaluated access mode, when it was evaluated, the reason codes behind
 * it and an optional policy version.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

[JsonConverter(typeof(ProjectRoomCapabilityModeJsonConverter))]
public enum ProjectRoomCapabilityMode
{
    /// <summary>
    /// Zero, so default(ProjectRoomCapabilityMode) is Blocked.
    /// </summary>
    Blocked = 0,
    ReadOnly = 1,
    Interactive = 2,
    Active = 3
}

public sealed class ProjectRoomCapability
{
    /// <summary>
    /// Checked only when DataAnnotations validation runs; assignment itself accepts negatives.
    /// </summary>
    [Range(0, int.MaxValue)]
    public required int RoomId { get; init; }

    public required ProjectRoomCapabilityMode Mode { get; init; }

    public required DateTimeOffset EvaluatedUtc { get; init; }

    public required IReadOnlyList<string> ReasonCodes { get; init; }

    public string? PolicyVersion { get; init; }
}
