using System.Text.Json;
using System.Text.Json.Serialization;
using Talnodor.Aldeto.Bridge.Measurement;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Versioned JSON-representable balance model. Unknown / future fields
/// survive round-tripping through <see cref="Extra"/> (forward compatibility).
/// </summary>
public sealed class ContentPack
{
    /// <summary>Schema version of the pack.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Human-readable pack revision (e.g. "2026.06.20-1").</summary>
    public string PackVersion { get; init; } = "0.0.0";

    /// <summary>
    /// Optional content digest.
    /// </summary>
    public string? ContentHash { get; init; }

    /// <summary>
    /// Lists default to empty rather than null, so a pack missing these JSON fields still
    /// enumerates safely.
    /// </summary>
    public List<BuildingDef> Buildings { get; init; } = [];
    public List<UnitDef> Units { get; init; } = [];
    public List<DamageDef> Damages { get; init; } = [];
    public PriceTable Prices { get; init; } = new();

    /// <summary>Piece-pool weights keyed by piece kind.</summary>
    public Dictionary<string, double> Proportions { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Empire display-name provider config.</summary>
    public EmpireNamePools EmpireNames { get; init; } = new();

    /// <summary>Per-player tactical-measurement profile.</summary>
    public MeasurementProfile Measurement { get; init; } = new();

    /// <summary>Forward-compat bag: any JSON field this schema does not model yet is kept verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = new();
}
