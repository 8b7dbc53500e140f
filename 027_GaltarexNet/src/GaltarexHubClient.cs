using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

/// <summary>A pushed room descriptor (on hub connect, and when the catalog changes).</summary>
/// <remarks>
/// <see cref="ServerOwned"/>/<see cref="EntryFee"/> are <c>[JsonIgnore]</c> and never emitted.
/// </remarks>
public sealed record RoomDescriptor
{
    /// <summary>
    /// JsonIgnore applies both ways, so a descriptor read from JSON always has false here and 0 in
    /// EntryFee; only server code sets them.
    /// </summary>
    [JsonIgnore]
    public bool ServerOwned { get; init; }

    [JsonIgnore]
    public int EntryFee { get; init; }

    public string RoomId { get; init; } = string.Empty;

    public string RoomName { get; init; } = string.Empty;

    public int Port { get; init; }

    public string ScenarioId { get; init; } = string.Empty;

    public int ScenarioRevision { get; init; }

    public string ScenarioName { get; init; } = string.Empty;

    public string ScenarioDifficulty { get; init; } = string.Empty;

    public int WaveCount { get; init; }

    public int SeatCount { get; init; }

    public int OpenSeats { get; init; }

    public int BotSeats { get; init; }

    public int HumansSeated { get; init; }

    /// <summary>Display names of human seats only — bot seats are absent, not placeholders.</summary>
    public IReadOnlyList<string> Players { get; init; } = Array.Empty<string>();

    public bool MasterSeated { get; init; }

    public long Pot { get; init; }

    /// <summary><c>spawning</c>/<c>lobby</c>/<c>battle</c>/<c>finished</c>/<c>failed</c>/<c>torn-down</c>.</summary>
    public string State { get; init; } = "spawning";

    /// <summary>
    /// Properties with no matching member land here on read and are written back out, so fields
    /// this type does not declare survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>Client → hub: ask the gateway to create a room (everything server-owned is ignored).</summary>
public sealed record RoomCreateSpec
{
    /// <summary>
    /// Never read from a request, so a client cannot set the fee; it stays 0 after deserialization.
    /// </summary>
    [JsonIgnore]
    public int EntryFee { get; init; }

    public string RoomName { get; init; } = string.Empty;

    /// <summary>The seat the creator takes as LAN owner (master or challenger); empty for none.</summary>
    public string OwnerRole { get; init; } = string.Empty;

    public string ScenarioName { get; init; } = string.Empty;

    public string Seats { get; init; } = string.Empty;

    public long Pot { get; init; }

    public ulong? Seed { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

/// <summary>
/// The authenticated status report of one room.
/// </summary>
public sealed record RoomStatusReport
{
    public string RoomId { get; init; } = string.Empty;

    public string Token { get; init; }

    public int Port { get; init; }

    /// <summary>
    /// Stays "lobby" when the JSON omits State, unlike the descriptor's "spawning" default.
    /// </summary>
    public string State { get; init; } = "lobby";

    public bool MasterSeated { get; init; }

    /// <summary>Human seats, in seat order.</summary>
    public IReadOnlyList<RoomSeatView> HumanSeats { get; init; } = Array.Empty<RoomSeatView>();

    public int OpenSeats { get; init; }

    public int BotSeats { get; init; }

    public bool Started { get; init; }

    public bool Finished { get; init; }

    public string Outcome { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
