using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Diplomacy/empire name pools with selection weights — mirrors
/// <c>DataCodecPlan_v2.md</c> §F.10. <see cref="Extra"/> round-trips
/// unknown keys so the server's actual field set can grow without
/// orphaning content packs.
/// </summary>
public sealed class EmpireNamePools
{
    /// <summary>
    /// Ordinal comparers make pool and weight keys case-sensitive, so keys differing only in case
    /// are distinct entries.
    /// </summary>
    public Dictionary<string, List<string>> Pools { get; init; } = new(StringComparer.Ordinal);

    public Dictionary<string, double> Weights { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Unknown keys are captured here and re-emitted on serialize instead of being dropped.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = [];
}
