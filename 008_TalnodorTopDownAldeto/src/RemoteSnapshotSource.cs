/*
 * Feeds decoded server snapshots into a SnapshotTimeline and keeps the latest private player UI
 * section on the side. That section is attached to any snapshot whose tick has reached it.
 * Snapshots and UI sections can arrive in either order, because each path attaches the UI when the
 * other already covers the tick. Reset clears both for a reconnect.
 */
using BrileTec.Shared.Networking;

namespace Talnodor.TopDown.Aldeto;

using Talnodor.TopDown.Core;
using BrileTec.Simulation.Snapshot;
using System;
using System.IO;

public sealed class RemoteSnapshotSource : ISnapshotSource<WorldStateSnapshot>
{
    /// <summary>
    /// Starting at -1 lets the first UI section at tick 0 or later be accepted.
    /// </summary>
    private int _uiTick = -1;
    private PlayerUiStateSnapshot? _ui;

    public SnapshotTimeline Timeline { get; } = new(0.08f);
    public WorldStateSnapshot? Snapshot => Timeline.Current;

    public void Receive(ReadOnlyMemory<byte> payload, Func<ReadOnlyMemory<byte>, WorldStateSnapshot> decode,
        float arrivalSeconds)
    {
        Publish(decode(payload), arrivalSeconds);
    }

    public void Publish(WorldStateSnapshot snapshot, float arrivalSeconds)
    {
        // Re-attach the latest private UI at the replicated tick without making it part of the solver.
        if (_ui is not null && _uiTick <= snapshot.Tick)
        {
            snapshot = LocalPresentationSnapshot.WithPlayerUi(snapshot, _ui);
        }

        Timeline.Publish(snapshot, arrivalSeconds);
    }

    public void ReceivePlayerUi(int tick, ReadOnlyMemory<byte> payload, int expectedPlayerId)
    {
        // Sections older than the stored one are dropped, while an equal tick replaces it. For
        // example, with 12 stored, an incoming 12 is kept and 11 is ignored.
        if (tick < 0 || tick < _uiTick)
        {
            return;
        }

        if (payload.Length > 65536)
        {
            throw new InvalidDataException("Player UI section exceeds the presentation limit.");
        }

        var ui = PlayerUiStateSectionSerializer.FromBytes(payload.Span);
        if (ui.Players.Count != 1 || ui.Players[0].PlayerId != expectedPlayerId)
        {
            throw new InvalidDataException("Player UI section belongs to another seat.");
        }

        _ui = ui;
        _uiTick = tick;
        // When there is no current snapshot the lifted comparison is false, so the UI waits for
        // the next Publish to attach it.
        if (Timeline.Current?.Tick >= tick)
        {
            Timeline.AttachPlayerUi(ui);
        }
    }

    public void Reset()
    {
        Timeline.Clear("reconnect");
        _uiTick = -1;
        _ui = null;
    }
}
