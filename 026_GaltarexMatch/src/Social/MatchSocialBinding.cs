namespace Galtarex.Match.Social;

/// <summary>
/// Wires the Relationship Engine into a running match.
///
/// Deliberately the one seam that knows both halves: the worker knows
/// roster-facts, the match knows combat-facts, and neither imports the
/// other.
/// </summary>
public sealed class MatchSocialBinding : IDisposable
{
    /// <summary>
    /// With the default cadence of 5, the worker is pumped on ticks 0, 5, 10 and so on.
    /// </summary>
    public const int DefaultCadenceTicks = 5;

    private readonly MatchSimulation _simulation;
    private readonly ArenaGeometry _arena;
    private readonly RelationshipWorker _worker;
    private readonly int _cadenceTicks;
    private readonly HashSet<int> _known = new();
    // Scratch collections reused on every snapshot so a tick allocates
    // nothing.
    private readonly HashSet<int> _seenScratch = new();
    private readonly List<int> _departedScratch = new();
    private readonly Dictionary<int, float> _maxHealth = new();

    public MatchSocialBinding(
        MatchSimulation simulation,
        ArenaGeometry arena,
        RelationshipWorker worker,
        int cadenceTicks = DefaultCadenceTicks)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _arena = arena;
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
        // A cadence below 1 is raised to 1, which also keeps the modulo in OnTickCompleted from
        // dividing by zero.
        _cadenceTicks = Math.Max(1, cadenceTicks);

        _simulation.SnapshotGenerated += OnSnapshot;
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
    }

    public RelationshipWorker Worker => _worker;

    /// <summary>Pumps the worker; a match calls this from its own tick loop.</summary>
    public void OnTickCompleted(int tick)
    {
        if (tick % _cadenceTicks == 0) _worker.Pump(tick);
    }

    /// <summary>
    /// Observes the entities actually standing on <i>this</i> match's arena:
    /// living players, and living agents on the match's two teams (0 and 1).
    /// Anything known but no longer seen is reported as departed.
    /// </summary>
    private void OnSnapshot(BrileTec.Simulation.Snapshot.WorldStateSnapshot snapshot)
    {
        _seenScratch.Clear();

        foreach (BrileTec.Simulation.Snapshot.PlayerSnapshot player in snapshot.Players)
        {
            // Players count as present within a margin of 6 around the arena, and they are always
            // reported on team 0 as challengers.
            if (!player.IsAlive || !_arena.Contains(player.X, player.Y, 6f)) continue;
            _seenScratch.Add(player.PlayerId);
            _maxHealth[player.PlayerId] = player.MaxHealth;
            if (_known.Add(player.PlayerId))
                _worker.ObserveSpawn(player.PlayerId, 0, true);
        }

        foreach (BrileTec.Simulation.AI.AIAgentSnapshot agent in snapshot.Agents)
        {
            // Agents on any team other than 0 or 1 are never observed, so their damage and deaths
            // are ignored.
            if (!agent.IsAlive || !IsMatchTeam(agent.TeamId) || !_arena.Contains(agent.X, agent.Z, 6f))
                continue;
            _seenScratch.Add(agent.EntityId);
            _maxHealth[agent.EntityId] = agent.MaxHealth;
            if (_known.Add(agent.EntityId))
                _worker.ObserveSpawn(agent.EntityId, agent.TeamId, false);
        }

        // Departure is absence from the snapshot, not a death. The departed
        // scratch is filled here, drained below: removing while enumerating
        // would throw.
        _departedScratch.Clear();
        // Anything known but missing from this snapshot counts as departed, including an entity
        // that left the arena alive.
        foreach (int id in _known)
        {
            if (!_seenScratch.Contains(id)) _departedScratch.Add(id);
        }

        foreach (int id in _departedScratch)
        {
            _known.Remove(id);
            _maxHealth.Remove(id);
            _worker.ObserveDespawn(id);
        }
    }

    private static bool IsMatchTeam(int teamId) => teamId is 0 or 1;

    /// <summary>
    /// Reports damage between two observed entities, with the target's
    /// maximum health.
    /// </summary>
    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        // Damage is reported only when both sides are entities this binding has observed. Without
        // a recorded max health the target's value defaults to 0.
        if (!_known.Contains(sourceId) || !_known.Contains(targetId)) return;
        _worker.ObserveDamage(sourceId, targetId, amount, _maxHealth.GetValueOrDefault(targetId));
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        if (!_known.Contains(deadEntityId)) return;
        // A killer that was never observed is reported as 0. The dead entity is then forgotten, so
        // a later snapshot does not report it as departed as well.
        _worker.ObserveDeath(_known.Contains(killerEntityId) ? killerEntityId : 0, deadEntityId);
        _known.Remove(deadEntityId);
        _maxHealth.Remove(deadEntityId);
    }

    public void Dispose()
    {
        _simulation.SnapshotGenerated -= OnSnapshot;
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
        // The binding owns the worker and disposes it along with the subscriptions, so the worker
        // must not be used after Dispose.
        _worker.Dispose();
    }
}
