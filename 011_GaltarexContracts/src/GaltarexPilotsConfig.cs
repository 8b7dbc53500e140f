/*
 * Pilot settings with a single switch that starts enabled.
 */
namespace Galtarex.Contracts;

public sealed record GaltarexPilotsConfig
{
    public bool Enabled { get; init; } = true;
}
