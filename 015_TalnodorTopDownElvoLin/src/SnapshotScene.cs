/*
 * Bundles a world snapshot, its timeline, surface bounds and actor ids into one immutable scene
 * record; hover, selection, target and aim stay null unless set with an initializer.
 */
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.Snapshot;
using Stride.Core.Mathematics;

namespace Talnodor.TopDown.ElvoLin;

public sealed record SnapshotScene(
    WorldStateSnapshot Snapshot,
    SnapshotTimeline Timeline,
    SurfaceRect Bounds,
    int ControlledPlayerId = -1,
    int PossessedEntityId = -1,
    int BossCreatureId = 0)
{
    public ActorKey? Hovered { get; init; }
    public ActorKey? Selected { get; init; }
    public ActorKey? Target { get; init; }
    public AttackAim? Aim { get; init; }
}

/// <summary>
/// Direction is given on the X and Z axes only; reach and arc default to zero.
/// </summary>
public readonly record struct AttackAim(
    float DirectionX,
    float DirectionZ,
    float ReachMetres = 0,
    float ArcDegrees = 0);
