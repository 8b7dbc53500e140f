/*
 * Describes the command set for one room as an immutable record; only Contract must be set, and
 * the rest default to version 1, ReadOnlySafe mode, an empty tag and no commands.
 */
namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomCommandManifest
{
    public required ProjectRoomContractMetadata Contract { get; init; }
    public int ManifestVersion { get; init; } = 1;
    public int RoomId { get; init; }
    public ProjectRoomCapabilityMode CapabilityMode { get; init; } = ProjectRoomCapabilityMode.ReadOnlySafe;
    public DateTimeOffset GeneratedUtc { get; init; }
    public string EntityTag { get; init; } = "";
    public IReadOnlyList<ProjectRoomCommandDefinition> Commands { get; init; } = [];
    public ProjectRoomCommandLiveIds LiveIds { get; init; } = new();
}
