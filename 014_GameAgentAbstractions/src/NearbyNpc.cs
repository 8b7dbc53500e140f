/*
 * Record of a nearby NPC; optional X and Z are left out of Deconstruct but still count toward
 * equality.
 */
namespace GameAgent.Abstractions;

public sealed record NearbyNpc(
    int NpcId,
    string Name,
    float Distance,
    bool HasShop,
    bool HasCrafting)
{
    public float? X { get; init; }
    public float? Z { get; init; }
}
