using System;
using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Snapshot;
using BrileTec.Shared.Networking;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Reports and prediction both need the last two snapshots and the interval
/// between their arrivals. Centralising that simulation time avoids each panel
/// inventing a different cadence.
/// </summary>
public sealed class SnapshotTimeline {
    // Repeated snapshots are not guaranteed by the wire contract. Keep the
    // interval non-zero without giving one lost packet visibly irregular motion.
    private const float MinIntervalSeconds = 0.02f;
    /// <summary>
    /// Caps the interval so a long gap between snapshots is blended over at most a quarter second
    /// instead of crawling.
    /// </summary>
    private const float MaxIntervalSeconds = 0.25f;
    /// <summary>
    /// Map id to its index in Previous, rebuilt on every accepted snapshot so lookups stay in step
    /// with that list.
    /// </summary>
    private readonly Dictionary<int, int> _previousAgents = [];
    private readonly Dictionary<int, int> _previousPlayers = [];
    private readonly Dictionary<int, int> _previousProjectiles = [];
    private float _arrivedAtSeconds;
    private float _sampleSeconds = MinIntervalSeconds;
    private float _intervalSeconds = MinIntervalSeconds;

    /// <summary>
    /// Moves longer than this between two snapshots are treated as teleports:
    /// they are never blended and give no gait.
    /// </summary>
    public const float TeleportCutoffMetres = 3;
    public long Epoch { get; private set; }

    /// <summary>
    /// Drops both endpoint samples. A <c>CharacterSelected</c> is a new world.
    /// The first snapshot after the reply then replaces the empty timeline
    /// exactly like any later snapshot, with no special bootstrap path.
    /// </summary>
    public void Clear() {
        // Bumping Epoch lets holders of older positions detect that the world was replaced.
        Epoch++;
        Current = Previous = null;
        _previousAgents.Clear();
        _previousPlayers.Clear();
        _previousProjectiles.Clear();
        _arrivedAtSeconds = 0;
        _sampleSeconds = _intervalSeconds = MinIntervalSeconds;
    }

    public WorldStateSnapshot? Current { get; private set; }
    public WorldStateSnapshot? Previous { get; private set; }

    /// <summary>
    /// Does nothing until a first snapshot exists, so UI state arriving early is dropped.
    /// </summary>
    internal void AttachPlayerUi(PlayerUiStateSnapshot state)
        => Current = Current is null ? null : LocalPresentationSnapshot.WithPlayerUi(Current, state);

    public void Publish(WorldStateSnapshot snapshot, float nowSeconds) {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Current is { } current) {
            // Stale or duplicate ticks are ignored, so Previous never equals Current and the tick
            // gap is always positive.
            if (snapshot.Tick <= current.Tick) return;

            Previous = current;
            _previousAgents.Clear();
            _previousPlayers.Clear();
            for (int i = 0; i < current.Agents.Count; ++i)
                _previousAgents[current.Agents[i].EntityId] = i;
            _previousProjectiles.Clear();
            for (int i = 0; i < current.Players.Count; ++i)
                _previousPlayers[current.Players[i].PlayerId] = i;
            for (int i = 0; i < current.Projectiles.Count; ++i)
                _previousProjectiles[current.Projectiles[i].ProjectileId] = i;
            // A queued replay can arrive faster than the tick cadence. Measuring
            // the interval from the tick difference rather than the arrival time
            // keeps speed and interpolation continuous across that handoff.
            _sampleSeconds = (snapshot.Tick - current.Tick) / 50f;
            // The same gap clamped to 0.02..0.25 s drives render blending; a 20-tick gap still
            // blends over 0.25 s.
            _intervalSeconds = Math.Clamp((snapshot.Tick - current.Tick) / 50f,
                MinIntervalSeconds, MaxIntervalSeconds);
        }

        Current = snapshot;
        _arrivedAtSeconds = nowSeconds;
    }

    /// <summary>
    /// Fraction through the interval since the latest snapshot arrived, held at
    /// one once the interval has passed so a late snapshot is never extrapolated.
    /// </summary>
    public float Alpha(float nowSeconds)
        => Previous is null ? 1 : Math.Clamp((nowSeconds - _arrivedAtSeconds) / _intervalSeconds, 0, 1);

    /// <summary>
    /// Bodies absent from Previous, or dead in it, snap to the current position instead of sliding
    /// from a corpse or spawn point.
    /// </summary>
    public (float X, float Z) AgentPosition(int entityId, float currentX, float currentZ, float alpha) {
        if (Previous is not { } previous || !_previousAgents.TryGetValue(entityId, out int index))
            return (currentX, currentZ);
        AIAgentSnapshot before = previous.Agents[index];
        return before.IsAlive ? Lerp(before.X, before.Z, currentX, currentZ, alpha) : (currentX, currentZ);
    }

    public (float X, float Z) ProjectilePosition(int projectileId, float currentX, float currentZ, float alpha) {
        if (Previous is not { } previous || !_previousProjectiles.TryGetValue(projectileId, out int index))
            return (currentX, currentZ);
        ProjectileSnapshot before = previous.Projectiles[index];
        return Lerp(before.Position.X, before.Position.Z, currentX, currentZ, alpha);
    }

    public (float X, float Z) PlayerPosition(int playerId, float currentX, float currentZ, float alpha) {
        if (Previous is not { } previous || !_previousPlayers.TryGetValue(playerId, out int index))
            return (currentX, currentZ);
        PlayerSnapshot before = previous.Players[index];
        // The player snapshot stores its ground plane as X and Y, paired here with the current Z.
        return before.IsAlive ? Lerp(before.X, before.Y, currentX, currentZ, alpha) : (currentX, currentZ);
    }

    /// <summary>
    /// Metres per second measured over the final two snapshots. Unlike the
    /// render interpolation above, this deliberately does not clamp its
    /// denominator so late packets cannot make the character move faster than
    /// the server observed. A teleport larger than normal authoritative motion
    /// has no gait.
    /// </summary>
    public bool TryAgentSpeed(int entityId, float currentX, float currentZ, out float metresPerSecond) {
        metresPerSecond = 0;
        if (Previous is not { } previous || !_previousAgents.TryGetValue(entityId, out int index)) return false;
        AIAgentSnapshot before = previous.Agents[index];
        if (!before.IsAlive) return false;
        float dx = currentX - before.X, dz = currentZ - before.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        // A jump over the teleport cutoff reports no speed, so the gait falls back to AI state.
        if (distance > TeleportCutoffMetres) return false;
        metresPerSecond = distance / _sampleSeconds;
        return true;
    }

    private static (float X, float Z) Lerp(float fromX, float fromZ, float toX, float toZ, float alpha) {
        float dx = toX - fromX, dz = toZ - fromZ;
        // Squared distance avoids a square root; with a 3 m cutoff, any move over 9 squared metres
        // jumps straight to the target.
        if (dx * dx + dz * dz > TeleportCutoffMetres * TeleportCutoffMetres) return (toX, toZ);
        return (fromX + dx * alpha, fromZ + dz * alpha);
    }
}
