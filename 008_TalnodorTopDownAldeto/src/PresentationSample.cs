/*
 * Turns a pair of world snapshots, a blend factor and a fractional render tick into positions and
 * attack timing for drawing. SnapshotLookup indexes a snapshot by id the first time any sample
 * asks, and a ConditionalWeakTable keeps that index only as long as the snapshot lives, so samples
 * sharing a snapshot reuse it. Position helpers blend From toward To by Alpha, while timing
 * helpers use Tick to decide whether To's attack state has begun.
 */
using Talnodor.TopDown.UI;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Snapshot;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Talnodor.TopDown.Aldeto;

/// <summary>Indexes every display collection in O(1). Built once per snapshot instance.</summary>
internal sealed class SnapshotLookup
{
    private static readonly ConditionalWeakTable<WorldStateSnapshot, SnapshotLookup> Cache = new();
    public readonly Dictionary<int, AIAgentSnapshot> Agents = [];
    public readonly Dictionary<int, PlayerSnapshot> Players = [];
    public readonly Dictionary<int, ProjectileSnapshot> Projectiles = [];

    private SnapshotLookup(WorldStateSnapshot snapshot)
    {
        // A repeated id overwrites the earlier entry, so the last occurrence in each collection
        // wins.
        foreach (var agent in snapshot.Agents) Agents[agent.EntityId] = agent;
        foreach (var player in snapshot.Players) Players[player.PlayerId] = player;
        foreach (var projectile in snapshot.Projectiles) Projectiles[projectile.ProjectileId] = projectile;
    }

    public static SnapshotLookup For(WorldStateSnapshot snapshot) => Cache.GetValue(snapshot, static s => new(s));
}

/// <summary>Immutable coherent arguments for every visual consumer. All helpers are side-effect free.</summary>
public sealed record PresentationSample(WorldStateSnapshot From, WorldStateSnapshot To, float Alpha, float Tick, bool Stalled)
{
    private SnapshotLookup FromIndex => SnapshotLookup.For(From);
    private SnapshotLookup ToIndex => SnapshotLookup.For(To);
    /// <summary>
    /// Switches to To once the render tick reaches its tick; with To.Tick 10, a Tick of 9.9 still
    /// reads From.
    /// </summary>
    public WorldStateSnapshot State => Tick >= To.Tick ? To : From;
    /// <summary>
    /// Blends only when the agent is in both snapshots and alive in From. A dead or newly appearing
    /// agent snaps to To, one missing from To holds its From position, and an unknown id gives (0,
    /// 0); agent Z becomes the returned Y.
    /// </summary>
    public (float X, float Y) AgentPosition(int id) { var fromFound = FromIndex.Agents.TryGetValue(id, out var before); return ToIndex.Agents.TryGetValue(id, out var after) ? fromFound && before!.IsAlive ? SnapshotTimeline.Lerp(before.X, before.Z, after.X, after.Z, Alpha) : (after.X, after.Z) : fromFound ? (before!.X, before.Z) : default; }
    public (float X, float Y) PlayerPosition(int id) { var fromFound = FromIndex.Players.TryGetValue(id, out var before); return ToIndex.Players.TryGetValue(id, out var after) ? fromFound && before!.IsAlive ? SnapshotTimeline.Lerp(before.X, before.Y, after.X, after.Y, Alpha) : (after.X, after.Y) : fromFound ? (before!.X, before.Y) : default; }
    /// <summary>
    /// Unlike agents and players, projectiles blend without any liveness check.
    /// </summary>
    public (float X, float Y) ProjectilePosition(int id) => ToIndex.Projectiles.TryGetValue(id, out var after) ? FromIndex.Projectiles.TryGetValue(id, out var before) ? SnapshotTimeline.Lerp(before.Position.X, before.Position.Z, after.Position.X, after.Position.Z, Alpha) : (after.Position.X, after.Position.Z) : FromIndex.Projectiles.TryGetValue(id, out before) ? (before.Position.X, before.Position.Z) : default;
    /// <summary>
    /// A swing in To is presented through AttackTimeline using From's windup and strike lengths;
    /// otherwise the phase and start tick come from whichever snapshot PlayerAttack selects.
    /// </summary>
    public (AttackPhase Phase, int Tick) PlayerTiming(PlayerSnapshot before) => ToIndex.Players.TryGetValue(before.PlayerId, out var after) && AttackTimeline.IsSwing(after.CurrentAttackPhase) ? AttackTimeline.PresentedPhase(before.CurrentAttackPhase, before.AttackPhaseStartTick, after.CurrentAttackPhase, after.AttackPhaseStartTick, before.AttackWindupTicks, before.AttackStrikeTicks, Tick) : (PlayerAttack(before).CurrentAttackPhase, PlayerAttack(before).AttackPhaseStartTick);
    public (AttackPhase Phase, int Tick) AgentTiming(AIAgentSnapshot before) => ToIndex.Agents.TryGetValue(before.EntityId, out var after) && AttackTimeline.IsSwing(after.CurrentAttackPhase) ? AttackTimeline.PresentedPhase(before.CurrentAttackPhase, before.AttackPhaseStartTick, after.CurrentAttackPhase, after.AttackPhaseStartTick, before.AttackWindupTicks, before.AttackStrikeTicks, Tick) : (AgentAttack(before).CurrentAttackPhase, AgentAttack(before).AttackPhaseStartTick);
    /// <summary>
    /// A To swing takes over once its start tick is reached; any other To state waits until Tick
    /// reaches To.Tick. Example: a swing starting at tick 8 in a snapshot at tick 10 is returned
    /// for Tick 8.5.
    /// </summary>
    public PlayerSnapshot PlayerAttack(PlayerSnapshot before) => ToIndex.Players.TryGetValue(before.PlayerId, out var after) && (AttackTimeline.IsSwing(after.CurrentAttackPhase) ? after.AttackPhaseStartTick <= Tick : To.Tick <= Tick) ? after : before;
    public AIAgentSnapshot AgentAttack(AIAgentSnapshot before) => ToIndex.Agents.TryGetValue(before.EntityId, out var after) && (AttackTimeline.IsSwing(after.CurrentAttackPhase) ? after.AttackPhaseStartTick <= Tick : To.Tick <= Tick) ? after : before;
}
