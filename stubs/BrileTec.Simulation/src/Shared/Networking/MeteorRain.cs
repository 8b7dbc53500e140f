// A stand-in for the BrileTec simulation engine's meteor-rain section, written from the callers in this repository.
namespace BrileTec.Shared.Networking;

public readonly struct MeteorRainStateEntrySnapshot
{
    public int InstanceId { get; init; }
    public int SkillId { get; init; }
    public int Rank { get; init; }
    public int CasterEntityId { get; init; }
    public int ImpactTick { get; init; }
    public float ImpactX { get; init; }
    public float ImpactZ { get; init; }
    public float ImpactRadius { get; init; }
}

public sealed class MeteorRainStateSnapshot(IReadOnlyList<MeteorRainStateEntrySnapshot> states)
{
    internal static MeteorRainStateSnapshot Empty { get; } = new([]);

    public IReadOnlyList<MeteorRainStateEntrySnapshot> States { get; } = states;
}
