using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Net;

/// <summary>
/// Talnodor-backed challenger loadout for current class-based simulation.
/// Extra properties preserve forward compatibility for rich loadouts later.
/// </summary>
public sealed record ChallengerLoadout
{
    /// <summary>
    /// Defaults to empty, not null, when the JSON omits classId.
    /// </summary>
    public string ClassId { get; init; } = string.Empty;

    /// <summary>
    /// Unknown loadout properties are collected here and written back as top-level properties on
    /// serialize.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
