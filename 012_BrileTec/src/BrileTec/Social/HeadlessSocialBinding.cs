/*
 * Forwards the tick of each snapshot raised by a headless simulation core to a
 * SocialSimulationBinding, which is built from the core's context, its damage system and a
 * relationship worker. The constructor subscribes to the snapshot event. Dispose unsubscribes
 * before disposing the inner binding, so snapshots raised afterwards no longer reach it.
 */
using BrileTec.Simulation.Headless;

namespace BrileTec.Social;

/// <summary>
/// Connects the social projection to a headless simulation core's snapshot
/// stream.
/// </summary>
public sealed class HeadlessSocialBinding : IDisposable
{
    private readonly HeadlessSimulationCore _core;
    private readonly SocialSimulationBinding _binding;

    public HeadlessSocialBinding(
        HeadlessSimulationCore core,
        RelationshipWorker worker)
    {
        // A null core throws here, before the inner binding is built or anything is subscribed.
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _binding = new SocialSimulationBinding(
            core.Context,
            core.Systems.Damage,
            worker);
        _core.SnapshotGenerated += OnSnapshot;
    }

    private void OnSnapshot(
        Simulation.Snapshot.WorldStateSnapshot snapshot)
    {
        _binding.OnTickCompleted(snapshot.Tick);
    }

    public void Dispose()
    {
        _core.SnapshotGenerated -= OnSnapshot;
        _binding.Dispose();
    }
}
