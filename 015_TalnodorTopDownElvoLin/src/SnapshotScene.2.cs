/*
 * Bundles a world snapshot, its timeline and surface bounds with three ids; these default to -1,
 * -1 and 0, and IsBoss in UnitPresentationProfile treats a BossCreatureId of 0 as no boss.
 */
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.Snapshot;

namespace Talnodor.TopDown.ElvoLin;

public sealed record SnapshotScene(
    WorldStateSnapshot Snapshot,
    SnapshotTimeline Timeline,
    SurfaceRect Bounds,
    int ControlledPlayerId = -1,
    int PossessedEntityId = -1,
    int BossCreatureId = 0);
