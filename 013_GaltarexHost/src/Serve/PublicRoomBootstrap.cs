using System.Text.Json.Serialization;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Serve;

/// <summary>
/// Raw room secret is allowed only as one-shot argv[1] from the operator. It must not
/// be placed in a file or environment variable.
/// </summary>
public sealed record PublicRoomBootstrap(string Environment, Guid RoomId, string RoomSecret,
    GaltarexReleaseIdentity Release, string ScenarioHash)
{
    public string? EvidenceDirectory { get; init; }
    public GaltarexLoadoutPolicyBinding? LoadoutPolicy { get; init; }
    public Guid ChildExecutionId { get; init; }
    /// <summary>
    /// Replaces the generated record ToString, which would print every property including
    /// RoomSecret.
    /// </summary>
    public override string ToString() => $"Public room {Environment}/{RoomId:D}";
}
