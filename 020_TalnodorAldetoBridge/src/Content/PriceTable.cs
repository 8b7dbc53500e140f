using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Shop pricing payload: list-of-records + multipliers — mirrors
/// <c>DataCodecPlan_v2.md</c> §F.10. Extra JSON keys round-trip via
/// <see cref="Extra"/> so the server-side PriceTable.cs and Godot
/// SimulationCanvas.cs contracts stay aligned (per §F.10 SKIP 3).
/// </summary>
public sealed class PriceTable
{
    /// <summary>
    /// Defaults of 1 leave prices unscaled when a pack omits the multiplier key.
    /// </summary>
    public float BuyPriceMultiplier { get; init; } = 1f;

    public float SellPriceMultiplier { get; init; } = 1f;

    public List<PriceRow> Items { get; init; } = [];

    /// <summary>
    /// Unrecognised JSON keys land here on read and are written back on serialize, so a pack
    /// survives a round trip with keys this type does not model.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = [];
}
