using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Building archetype (defenses, production/economy, stockpile) with dimensions, health,
/// build-time, resource costs, and an optional per-player build cap.
/// </summary>
/// <param name="Id">Stable building id, e.g. <c>archery_tower</c>.</param>
/// <param name="Kind">Archetype, e.g. <c>defensive</c> / <c>production</c> / <c>storage</c>.</param>
/// <param name="Name">Display name.</param>
/// <param name="WidthCells">Grid footprint width in cells.</param>
/// <param name="DepthCells">Grid footprint depth in cells.</param>
/// <param name="MaxHealth">Maximum structure health.</param>
/// <param name="BuildTicks">Ticks needed to construct the building.</param>
/// <param name="Materials">Resource ids the building consumes (optional, may be empty).</param>
/// <param name="MaxPerPlayer">Per-player build cap from instantiation; <c>0</c> = unlimited.</param>
public sealed record BuildingDef(
    string Id,
    string Kind,
    string Name,
    int WidthCells,
    int DepthCells,
    float MaxHealth,
    int BuildTicks,
    List<string>? Materials = null,
    int MaxPerPlayer = 0)
{
    /// <summary>Forward-compatible bag for conditions/gates, environment mods, stats (014 EARS-118).</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; } = new();
}
