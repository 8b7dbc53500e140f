/*
 * Holds a companion's identity as an init-only record: three strings must be set in the object
 * initializer, the rest have defaults, and equality compares every property.
 */
namespace GameAgent.Abstractions;

public sealed record CompanionIdentityRecord
{
    public required string AgentKey { get; init; }   // "companion:42"
    public required string Name { get; init; }
    public required string RolePackId { get; init; } // "wayfarer"
    public string Occupation { get; init; } = "wayfarer"; // "wayfarer" | "warrior" | "sage" | "rogue"
    public int HomeArenaIndex { get; init; }     // which arena villager to shadow
    public float HomeX { get; init; }
    public float HomeZ { get; init; }
    public string RoutineId { get; init; } = "villager_default";
    /// <summary>
    /// Stamped with the UTC time of construction unless an initializer supplies a value.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public int Version { get; init; } = 1;
}
