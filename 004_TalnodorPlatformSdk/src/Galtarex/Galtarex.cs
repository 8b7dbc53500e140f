/*
 * Immutable records describing a release identity, a capability snapshot, a published scenario and
 * a request to create a player room. Capabilities, scenarios and room requests each embed a
 * GaltarexReleaseIdentity, so all three carry the same release, SDK, simulation and content
 * identifiers.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using static System.Globalization.CultureInfo;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Release identity of the SDK, simulation and content.
/// </summary>
public sealed record GaltarexReleaseIdentity(
    string ReleaseId,
    string SdkVersion,
    string SimulationToken,
    string ContentHash,
    int ContentProtocolVersion,
    int ContentSchemaVersion);

/// <summary>Capability snapshot.</summary>
public sealed record GaltarexCapabilities(
    string Environment,
    bool PublicPlay,
    bool Economy,
    bool CrossPlay,
    int MaximumRooms,
    int AvailableRooms,
    GaltarexReleaseIdentity Release,
    IReadOnlyList<GaltarexError> UnavailableReasons)
{
    /// <summary>
    /// Every instance reports 1; it has no backing field, so it cannot be set and plays no part in
    /// record equality.
    /// </summary>
    public int SchemaVersion => 1;
}

/// <summary>A scenario publication.</summary>
public sealed record GaltarexScenario(
    string Id,
    int Revision,
    string Name,
    string Sha256,
    int WaveCount,
    bool Published,
    bool ClearVerified,
    GaltarexReleaseIdentity Release)
{
    /// <summary>
    /// Not a positional parameter, so it stays 0 unless set in an object initializer and is left
    /// out of deconstruction, though it still counts in equality.
    /// </summary>
    public int ChallengerSlots { get; init; }
}

/// <summary>Player-created room request.</summary>
public sealed record GaltarexCreateRoomRequest(
    Guid OperationId,
    string Name,
    string ScenarioId,
    int ScenarioRevision,
    string ScenarioHash,
    string CharacterId,
    int MasterStake,
    int EntryFee,
    IReadOnlyList<string> Seats,
    GaltarexReleaseIdentity Release,
    bool Private = false);
