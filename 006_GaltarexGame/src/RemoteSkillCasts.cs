/*
 * Keeps the newest skill-cast section received, tagged with its tick, and splices the casts still
 * running into each world snapshot handed to Attach. Receive stores state, Attach only reads it,
 * and Reset returns to the state where any non-negative tick is accepted.
 */
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;

namespace Galtarex.Game;

/// <summary>
/// Client-side skill-cast state assembled from reliable event snapshots and unreliable redundant
/// cast sections. Remote players otherwise see no wind-up, readiness change, or end-of-cast state.
/// </summary>
public sealed class RemoteSkillCasts
{
    private SkillCastStateSnapshot _casts = SkillCastStateSnapshot.Empty;
    private int _tick = -1;

    public int Count => _casts.Casts.Count;
    public int Tick => _tick;

    public void Receive(int tick, ReadOnlySpan<byte> section)
    {
        // Older ticks are dropped, but an equal tick is accepted, so a redundant copy of the same
        // section just replaces the stored one; negative ticks never enter, keeping -1 free as the
        // nothing-received marker.
        if (tick < 0 || tick < _tick) return;
        // An empty section means no casts are active, so it clears the set rather than keeping
        // stale casts.
        _casts = section.IsEmpty
            ? SkillCastStateSnapshot.Empty
            : SkillCastStateSectionSerializer.FromBytes(section);
        _tick = tick;
    }

    public void Reset()
    {
        _casts = SkillCastStateSnapshot.Empty;
        _tick = -1;
    }

    public WorldStateSnapshot Attach(WorldStateSnapshot snapshot)
    {
        if (_casts.Casts.Count == 0)
        {
            return snapshot;
        }

        // Counting first sizes the filtered array exactly: casts ending at ticks 98 and 105
        // against snapshot tick 100 give active = 1.
        var active = 0;
        foreach (var cast in _casts.Casts)
        {
            if (cast.EndTick > snapshot.Tick) ++active;
        }

        if (active == 0)
        {
            return snapshot;
        }

        var remaining = new SkillCastStateEntrySnapshot[active];
        var offset = 0;
        foreach (var cast in _casts.Casts)
        {
            if (cast.EndTick > snapshot.Tick) remaining[offset++] = cast;
        }

        // Every other section passes through as-is; only the skill-cast section is swapped for the
        // filtered list.
        return snapshot.WithVisibilityFilter(
            snapshot.Players,
            snapshot.Towers,
            snapshot.Agents,
            snapshot.Projectiles,
            snapshot.AgentPaths,
            snapshot.TowerDebris,
            snapshot.Npcs,
            snapshot.WorldPickups,
            snapshot.GoldDrops,
            snapshot.LootContainers,
            snapshot.BuildEnvironment,
            new SkillCastStateSnapshot(remaining),
            snapshot.ProjectileImpacts,
            snapshot.WorldObjectRemovals,
            snapshot.StormLinkState);
    }
}
