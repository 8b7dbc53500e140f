/*
 * Holds one stock and price row; unmatched JSON properties are kept in Extra rather than dropped.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

public sealed record PriceRow(string Id, int Stock, float Price)
{
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; init; } = new();
}
