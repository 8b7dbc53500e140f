/*
 * Immutable record of one observation for an actor. It carries required identity, world-version
 * and changed-section fields, with optional per-section payloads that stay null when absent. A
 * full-snapshot flag sits alongside these fields.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record ObservationDelta
{
    public required string ObservationId { get; init; }
    public required WorldVersion WorldVersion { get; init; }
    public int Tick { get; init; }
    public required int ActorId { get; init; }
    public required IReadOnlyList<string> ChangedSections { get; init; }
    /// <summary>
    /// Tick defaults to 0 and this flag to false when an initializer omits them.
    /// </summary>
    public bool IsFullSnapshot { get; init; }

    public SelfObservation? Self { get; init; }
    public CombatObservation? Combat { get; init; }
    public ProgressionObservation? Progression { get; init; }
    public ArenaObservation? Arena { get; init; }
    public InteractionObservation? Interactions { get; init; }

    /// <summary>
    /// Kept as an untyped JsonElement, so consumers must read its shape themselves.
    /// </summary>
    public JsonElement? Organization { get; init; }
    public PartyObservation? Party { get; init; }
    public InventoryObservation? Inventory { get; init; }

    public IReadOnlyList<EventRecord> RecentEvents { get; init; }
    public IReadOnlyList<string> AllowedActions { get; init; }
    public IReadOnlyList<GameplayExpectation> OutstandingExpectations { get; init; }
}
