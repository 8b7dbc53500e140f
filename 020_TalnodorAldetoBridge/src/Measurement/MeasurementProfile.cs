using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Measurement;

/// <summary>
/// A pack's per-player tactical-measurement profile. This schema models none of its fields yet,
/// so every one is kept verbatim, like <see cref="Content.ContentPack.Extra"/>.
/// </summary>
public sealed class MeasurementProfile
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = new();
}
