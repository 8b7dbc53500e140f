// A stand-in for the BrileTec simulation engine's meteor-rain section, written from the callers in this repository.
namespace BrileTec.Shared.Networking;

public readonly struct MeteorRainStateEntrySnapshot
{
    public int InstanceId { get; internal init; }
    public int SkillId { get; internal init; }
    public int Rank { get; internal init; }
    public int CasterEntityId { get; internal init; }
    public int ImpactTick { get; internal init; }
    public float ImpactX { get; internal init; }
    public float ImpactZ { get; internal init; }
    public float ImpactRadius { get; internal init; }
}

/// <summary>The meteor rains in flight; the stand-in's skills cast none, so its snapshots carry an empty list.</summary>
public sealed class MeteorRainStateSnapshot
{
    internal MeteorRainStateSnapshot(IReadOnlyList<MeteorRainStateEntrySnapshot> states) => States = states;

    internal static MeteorRainStateSnapshot Empty { get; } = new([]);

    public IReadOnlyList<MeteorRainStateEntrySnapshot> States { get; }
}
