namespace Talnodor.TopDown.Aldeto;

using System;
using System.IO;
using Talnodor.TopDown.Core;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;

/// <summary>
/// Owns the authoritative simulation and advances it only while <see cref="Tick"/> runs.
/// </summary>
public sealed class AldetoSession : IDisposable, ISnapshotSource<WorldStateSnapshot>, ICommandSink<ICommand>
{
    /// <summary>
    /// Fixed ticks per second; SimulationIdentity also records it, so changing it changes replay
    /// identity.
    /// </summary>
    public const int TickRate = 50;

    private bool _disposed;

    public HeadlessSimulationCore Core { get; }
    public bool ContentLoaded { get; }
    public string ContentMessage { get; }
    public WorldStateSnapshot? Snapshot { get; private set; }

    public event Action<WorldStateSnapshot>? SnapshotGenerated;

    public BrileTec.Simulation.Core.SimulationRuntimeProfile RuntimeProfile => Core.RuntimeProfile;
    public SimulationIdentity Identity { get; }

    /// <summary>
    /// Deterministic this-seat navigation: intents go through <see cref="Core"/>.EnqueueInput only.
    /// </summary>
    public Pilots.PilotWorldNavigation PilotNavigation { get; }

    public AldetoSession(
        ulong seed,
        bool armyCombat = true,
        string? contentDirectory = null,
        BrileTec.Simulation.Core.SimulationRuntimeProfile? runtimeProfile = null)
    {
        // The same directory feeds the identity hash, so a replay must load the same folder.
        contentDirectory ??= Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        // Load definitions read-only; falling back keeps the scenario runnable when absent.
        ContentLoaded = GameContentLoader.TryLoadPhase1Content(contentDirectory, out string contentMessage);
        // ContentMessage is kept even when loading fails, so the outcome can be reported.
        ContentMessage = contentMessage;
        Core = new HeadlessSimulationCore(seed, TickRate, armyCombat, runtimeProfile);
        Identity = SimulationIdentity.Capture(seed, armyCombat, Core.RuntimeProfile, contentDirectory);
        PilotNavigation = new Pilots.PilotWorldNavigation(Core);
        // Subscribed last, so every snapshot the core raises gets local UI before listeners see
        // it.
        Core.SnapshotGenerated += Capture;
    }

    private void Capture(WorldStateSnapshot snapshot)
    {
        // Preserve the Core's deterministic payload; local UI is additive presentation.
        Snapshot = LocalPresentationSnapshot.Capture(Core, snapshot);
        // Listeners get the UI-extended snapshot, the same instance stored in Snapshot.
        SnapshotGenerated?.Invoke(Snapshot);
    }

    /// <summary>
    /// Builds on demand; it neither updates Snapshot nor raises SnapshotGenerated.
    /// </summary>
    public WorldStateSnapshot BuildSnapshot(bool includeArenaLayout = false, bool includeGridSnapshot = false)
        => LocalPresentationSnapshot.Capture(Core, Core.Systems.Snapshot.BuildSnapshot(includeArenaLayout, includeGridSnapshot));

    /// <summary>Advances exactly one fixed world tick. Call only from the deterministic game thread.</summary>
    public void Tick()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The core advances only here; this class runs no timer of its own.
        Core.Step();
    }

    public void Submit(ICommand command)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The command is handed to the core's input queue; the session applies nothing itself.
        Core.EnqueueInput(command);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a repeated Dispose and any later Tick or Submit stop at once.
        _disposed = true;
        // Unsubscribing before the core is disposed keeps any further snapshot away from Capture.
        Core.SnapshotGenerated -= Capture;
        Core.Dispose();
        Snapshot = null;
        // Dropping external handlers keeps listeners from being held alive by this session.
        SnapshotGenerated = null;
    }
}
