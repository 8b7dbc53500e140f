/*
 * Holds one damage definition; omitted armor and shield multipliers default to 1, and falloff
 * defaults to 0.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

public sealed record DamageDef(string Type, float BaseValue, float VsArmor = 1f, float VsShield = 1f, float Falloff = 0f)
{
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; init; } = new();
}
