/*
 * Immutable snapshot records describing what one actor observes at a world version and tick, with
 * Observation nesting SelfObservation and per-area views plus events, allowed actions and
 * expectations. Members are init-only, so instances are set once in object initializers and
 * changed only through with-expressions.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GameAgent.Abstractions;

/// <summary>
/// Record equality compares each property, but the list properties compare by reference, so two
/// observations whose lists hold equal items in different instances are not equal.
/// </summary>
public sealed record Observation
{
    public required string ObservationId { get; init; }
    public required WorldVersion WorldVersion { get; init; }
    public int Tick { get; init; }
    public required int ActorId { get; init; }
    public required SelfObservation Self { get; init; }
    public CombatObservation Combat { get; init; }
    public ProgressionObservation Progression { get; init; }
    public ArenaObservation Arena { get; init; }
    public InteractionObservation Interactions { get; init; }
    public JsonElement? Organization { get; init; }
    public PartyObservation Party { get; init; }
    public InventoryObservation Inventory { get; init; }
    public IReadOnlyList<EventRecord> RecentEvents { get; init; }
    public IReadOnlyList<string> AllowedActions { get; init; }
    public IReadOnlyList<GameplayExpectation> OutstandingExpectations { get; init; }
}

public sealed record SelfObservation
{
    public required int ActorId { get; init; }
    public required ActorKind Kind { get; init; }
    public string ClassId { get; init; }
    public int Level { get; init; }
    public float Hp { get; init; }
    public float MaxHp { get; init; }
    public float Mana { get; init; }
    public float MaxMana { get; init; }
    /// <summary>
    /// Energy, move speed and the device values are nullable, so absent stays distinct from zero,
    /// whereas unset Hp or Stamina reads as 0.
    /// </summary>
    public float? Energy { get; init; }
    public float? MaxEnergy { get; init; }
    public float? MoveSpeed { get; init; }
    public float Stamina { get; init; }
    public float MaxStamina { get; init; }
    public int? DeviceCharge { get; init; }
    public float? DeviceRecoverySeconds { get; init; }
    public int Money { get; init; }
    public float X { get; init; }
    public float Z { get; init; }
    public int? ArenaIndex { get; init; }
    public int EquippedWeaponTemplateId { get; init; }
    public int? CurrentTargetId { get; init; }
    public bool IsAlive { get; init; }
    public IReadOnlyList<StatusEffectSummary> StatusEffects { get; init; }
    public PendingHealingObservation PendingHealing { get; init; }
}
