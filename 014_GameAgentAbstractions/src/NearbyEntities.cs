/*
 * Immutable records for nearby pickups and structures, each with a distance; nullable members stay
 * null unless set.
 */
namespace GameAgent.Abstractions;

public sealed record NearbyPickup(int PickupId, int ItemTemplateId, int Quantity, float Distance)
{
    /// <summary>
    /// Stays "item" unless an object initializer sets another value.
    /// </summary>
    public string Kind { get; init; } = "item";
    public float? X { get; init; }
    public float? Z { get; init; }
    public bool? EligibleNow { get; init; }
}

public sealed record NearbyStructure(
    int EntityId,
    long StructureId,
    byte Kind,
    float Distance,
    float HealthPercent,
    int SettlementId,
    bool? CanAttack = null);
