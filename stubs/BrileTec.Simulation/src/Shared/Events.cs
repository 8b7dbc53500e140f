// A stand-in for the BrileTec simulation engine's event payload, written from the callers in this repository.
namespace BrileTec.Shared.Events;

/// <summary>One combat notice for presentation: what happened, to whom, on which tick.</summary>
public sealed record SimulationEventPayload(int Tick, string Kind, int SourceEntityId, int TargetEntityId);
