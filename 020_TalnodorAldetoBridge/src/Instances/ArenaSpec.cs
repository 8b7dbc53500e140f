using System.Text.Json;

namespace Talnodor.Aldeto.Bridge.Instances;

/// <summary>
/// Optional <c>arena</c> override on <c>combat/instance</c> when the client uses Vitruvius
/// (<c>VITRUVIUS</c>). Omit when <c>bridge_only</c> — the server applies fixed bridge dimensions.
/// </summary>
public sealed record ArenaSpec(
    InstanceSeed Seed,
    float WorldEdge,
    int TilesPerEdge,
    ArenaTheme Theme = ArenaTheme.WaystoneNeutral,
    string? Label = null,
    string? ThemeToken = null)
{
    /// <summary>Practice-square span when the hoster does not override (world units).</summary>
    public const float DefaultWorldEdge = 144f;

    /// <summary>Forward-compatible bag for biome palette, per-cell tags, etc. (001 EARS-032/033).</summary>
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
