using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

public sealed record ClientHello
{
    public int WireVersion { get; init; }

    /// <summary>
    /// Unknown JSON properties are collected here when reading and written back out when
    /// serializing, so fields this record does not declare are kept.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record ServerHello
{
    public bool Accepted { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int WireVersion { get; init; }
    public string SimCoreToken { get; init; } = string.Empty;
    public string SimCoreVersion { get; init; } = string.Empty;
    public string ScenarioId { get; init; } = string.Empty;
    public int ScenarioRevision { get; init; }
    /// <summary>
    /// Optional kind of server session; may be absent.
    /// </summary>
    public string? ServerKind { get; init; }

    /// <summary>True when the server hands a LAN owner grant to the room's creator.</summary>
    public bool LanOwnerControl { get; init; }

    /// <summary>Accepted, and on this build's wire version. Not carried on the wire.</summary>
    [JsonIgnore]
    public bool AgreesWithCurrentWire => Accepted && WireVersion == WireProtocol.Version;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record JoinCompat
{
    public int WireVersion { get; init; }
    public string SimCoreToken { get; init; } = string.Empty;
    public string ScenarioId { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an absent revision stays null instead of reading as 0 like ServerHello's.
    /// </summary>
    public int? ScenarioRevision { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
