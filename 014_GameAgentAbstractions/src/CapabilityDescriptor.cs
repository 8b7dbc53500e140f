using System.Text.Json;

namespace GameAgent.Abstractions;

/// <summary>
/// A registered action kind: caps the model's tool surface and gates dispatch.
/// </summary>
public sealed record CapabilityDescriptor
{
    /// <summary>Action kind (the Tier 1 tool name), e.g. "attack", "move".</summary>
    public required string Kind { get; init; }
    public required string Group { get; init; }
    /// <summary>
    /// Empty rather than null by default, so readers need no null check.
    /// </summary>
    public string Description { get; init; } = "";
    /// <summary>JSON-Schema fragment for the action's args.</summary>
    public JsonElement? ArgumentSchema { get; init; }
    /// <summary>
    /// Defaults to true, so an action that needs no living actor must set it to false explicitly.
    /// </summary>
    public bool RequiresAlive { get; init; } = true;
    public bool RequiresVisibleTarget { get; init; }
    /// <summary>
    /// Null leaves the cooldown unset, which is distinct from an explicit TimeSpan.Zero.
    /// </summary>
    public TimeSpan? Cooldown { get; init; }
    /// <summary>
    /// Instance-catalog availability rules this action depends on (e.g.
    /// ["spell_learning"]).
    /// </summary>
    public IReadOnlyList<string> AvailabilityRules { get; init; } = Array.Empty<string>();
    /// <summary>Declarative preconditions over live world state that must hold
    /// for the action to be accepted.</summary>
    public ActionPrecondition Preconditions { get; init; } = new();

    /// <summary>Optional refinement of <see cref="Preconditions"/> evaluated
    /// against native actor state. Null by default.</summary>
    public ActionPrecondition? NativeActorPreconditions { get; init; }

    /// <summary>Which fixed actor families this action may be dispatched to.
    /// Empty by default.</summary>
    public IReadOnlyList<ActorKind> ActorKinds { get; init; } = Array.Empty<ActorKind>();

    public PrivilegeLevel Privilege { get; init; } = PrivilegeLevel.None;
}
