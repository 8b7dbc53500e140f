/*
 * Immutable records carry a ticket request, a join-room request, and a room with its seats; the
 * requests and the room each embed a GaltarexReleaseIdentity.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexTicketRequest(
    string Role,
    GaltarexReleaseIdentity Release)
{
    /// <summary>
    /// This is not a constructor parameter, so it stays "galtarex" unless an object initializer
    /// overrides it.
    /// </summary>
    public string ClientKind { get; init; } = "galtarex";
}

public sealed record GaltarexJoinRoomRequest(
    Guid OperationId,
    string CharacterId,
    GaltarexReleaseIdentity Release,
    int AcceptedEntryFee,
    bool AcceptedForfeiture);

public sealed record GaltarexSeat(
    Guid Id,
    string Role,
    string UserId,
    string DisplayName,
    bool Bot,
    bool Reserved,
    bool Connected,
    bool Departed)
{
    /// <summary>
    /// Nullable and outside the positional parameters, so a seat built through the constructor has
    /// no admission id unless an initializer sets one.
    /// </summary>
    public Guid? AdmissionId { get; init; }
}

/// <summary>
/// PlatformFeeBasisPoints is in basis points, so 250 means 2.5 percent.
/// </summary>
public sealed record GaltarexRoom(
    Guid Id,
    string Environment,
    string Name,
    string OwnerUserId,
    GaltarexRoomState State,
    string ScenarioId,
    int ScenarioRevision,
    string ScenarioHash,
    int EntryFee,
    int MasterStake,
    int PlatformFeeBasisPoints,
    string BotSharePolicy,
    bool Private,
    IReadOnlyList<GaltarexSeat> Seats,
    GaltarexReleaseIdentity Release,
    DateTimeOffset CreatedUtc,
    long Revision);
