using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Input;

namespace BrileTec.Social;

/// <summary>
/// The simulation-thread half of the relationship worker: no threads, no
/// channels, just the once-per-tick reconciliation and the two kill/damage
/// wires. Split out of <see cref="SocialWorkerHost"/> so the exact behavior
/// the host runs is reachable from a plain test — the host adds only the
/// dedicated pump thread and the lifetime.
///
/// <para>Runs on the simulation thread, inside the post-commit barrier for
/// its tick.</para>
/// </summary>
public sealed class SocialSimulationBinding : IDisposable
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damageSystem;
    private readonly RelationshipWorker _worker;
    private readonly Dictionary<int, RosterEntry> _knownAgents = new();
    private readonly Dictionary<int, RosterEntry> _knownPlayers = new();
    private readonly Dictionary<int, int> _braveCyclesSeen = new();
    private readonly List<AIAgentState> _agentReadBuffer = new();
    private readonly List<int> _removedScratch = new();
    private readonly HashSet<int> _seenScratch = new();

    public SocialSimulationBinding(
        SimulationContext context, DamageSystem damageSystem, RelationshipWorker worker)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _damageSystem = damageSystem ?? throw new ArgumentNullException(nameof(damageSystem));
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));

        _damageSystem.DamageDealt += OnDamageDealt;
        _damageSystem.EntityDied += OnEntityDied;
    }

    /// <summary>
    /// Called once per completed tick, inside the barrier. Enqueues
    /// observations for a later worker pump to drain — it does not wait for
    /// one, so it cannot stall the tick pipeline.
    /// </summary>
    public void OnTickCompleted(int tick)
    {
        if (_worker.IsFaulted)
        {
            return;
        }

        try
        {
            // Anything not re-added to this set during the agent pass below is treated as gone by
            // RemoveUnseen, so it must start empty each tick.
            _seenScratch.Clear();
            _context.ReadAgents(_agentReadBuffer);
            foreach (var agent in _agentReadBuffer)
            {
                // Dead or unspawned agents are skipped and never marked as seen, so a known agent
                // that dies or despawns is closed by RemoveUnseen rather than here.
                ReconcileAgent(tick, agent.EntityId, agent.ArenaIndex, agent.TeamId, agent.IsAlive && agent.IsSpawned, agent.Courage);
                if (agent.IsAlive && agent.IsSpawned)
                {
                    ObserveBraveMusters(tick, agent);
                }
            }

            // This must follow the whole agent pass; run earlier, it would close agents that are
            // simply later in the read buffer.
            RemoveUnseen(tick);
            SweepPlayers(tick);
        }
        catch (Exception exception)
        {
            // Reading the simulation can itself throw. Record it as an input
            // fault instead of letting it escape the barrier and stop the
            // game loop.
            _worker.RecordInputFault(exception);
        }
    }

    private void ReconcileAgent(int tick, int entityId, int arenaIndex, int teamId, bool alive, float courage)
    {
        if (!alive)
        {
            return;
        }

        _seenScratch.Add(entityId);

        var entry = new RosterEntry(arenaIndex, teamId);
        if (_knownAgents.TryGetValue(entityId, out var known))
        {
            // RosterEntry compares by value, so an agent whose arena and team are unchanged
            // produces no observation; a spawn is only sent on first sight or after a move.
            if (known == entry)
            {
                return;
            }

            // A live agent moved to another arena or team: close the old
            // membership exactly like a removal.
            _worker.ObserveDespawn(tick, known.ArenaIndex, entityId);
        }

        _knownAgents[entityId] = entry;
        _worker.ObserveSpawn(tick, arenaIndex, entityId, teamId, courage);
    }

    private void ObserveBraveMusters(int tick, AIAgentState agent)
    {
        var cycles = agent.CourageCyclesCompleted;
        if (cycles <= 0)
        {
            return;
        }

        // Only a rise in the completed-cycle count is reported, and as a single observation: if 1
        // was seen and the agent now reports 4, one brave completion is sent and 4 is stored.
        if (_braveCyclesSeen.TryGetValue(agent.EntityId, out var seen) && seen >= cycles)
        {
            return;
        }

        _braveCyclesSeen[agent.EntityId] = cycles;
        _worker.ObserveBraveCompleted(tick, agent.ArenaIndex, agent.EntityId);
    }

    private void ReconcilePlayer(int tick, int playerId, int arenaIndex, int teamId)
    {
        var entry = new RosterEntry(arenaIndex, teamId);
        if (_knownPlayers.TryGetValue(playerId, out var known))
        {
            if (known == entry)
            {
                return;
            }

            _worker.ObserveDespawn(tick, known.ArenaIndex, playerId);
        }

        _knownPlayers[playerId] = entry;
        _worker.ObservePlayerPresence(tick, arenaIndex, playerId, teamId);
    }

    /// <summary>
    /// Closes the memberships of known players that are gone, dead, no longer
    /// spawned, or moved to another arena or team.
    ///
    /// <para>Swept once per completed tick; no work when the roster is
    /// empty.</para>
    /// </summary>
    private void SweepPlayers(int tick)
    {
        if (_knownPlayers.Count == 0)
        {
            return;
        }

        // Removals are collected and applied after the loop because a Dictionary cannot be
        // modified while it is being enumerated.
        _removedScratch.Clear();
        foreach (var (playerId, entry) in _knownPlayers)
        {
            var player = _context.GetPlayerIfExists(playerId);
            if (player is null || !player.IsAlive || !player.IsSpawned
                || player.ArenaIndex != entry.ArenaIndex || player.TeamId != entry.TeamId)
            {
                // Close the membership on the arena that last saw the player,
                // exactly like agents.
                _worker.ObserveDespawn(tick, entry.ArenaIndex, playerId);
                _removedScratch.Add(playerId);
            }
        }

        foreach (var playerId in _removedScratch)
        {
            _knownPlayers.Remove(playerId);
        }
    }

    private void RemoveUnseen(int tick)
    {
        _removedScratch.Clear();
        foreach (var (entityId, entry) in _knownAgents)
        {
            if (!_seenScratch.Contains(entityId))
            {
                _worker.ObserveDespawn(tick, entry.ArenaIndex, entityId);
                _removedScratch.Add(entityId);
            }
        }

        foreach (var entityId in _removedScratch)
        {
            _knownAgents.Remove(entityId);
            // The brave count is forgotten with the agent, so if the same id returns, its current
            // count is reported again.
            _braveCyclesSeen.Remove(entityId);
        }
    }

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        if (_worker.IsFaulted)
        {
            return;
        }

        try
        {
            var target = _context.GetAgentIfExists(targetId);
            if (target is null)
            {
                return;
            }

            var source = _context.GetAgentIfExists(sourceId);
            // A source that is not an agent is looked up as a player. Players enter the roster
            // only here, when they deal damage.
            if (source is null)
            {
                // Player damage: the player must be alive and on the victim's
                // arena this tick.
                var player = _context.GetPlayerIfExists(sourceId);
                if (player is null || !player.IsAlive || player.ArenaIndex != target.ArenaIndex)
                {
                    return;
                }

                ReconcilePlayer(_context.CurrentTick, sourceId, player.ArenaIndex, player.TeamId);
            }
            else
            {
                if (source.ArenaIndex != target.ArenaIndex)
                {
                    return;
                }

                // The attacker and the victim are reconciled before the damage, so the worker
                // already has both memberships when the damage observation arrives.
                ReconcileAgent(_context.CurrentTick, sourceId, source.ArenaIndex, source.TeamId, source.IsSpawned, source.Courage);
            }

            ReconcileAgent(_context.CurrentTick, targetId, target.ArenaIndex, target.TeamId, target.IsSpawned, target.Courage);
            _worker.ObserveDamage(
                _context.CurrentTick,
                target.ArenaIndex,
                sourceId,
                targetId,
                amount,
                target.Vitals.MaxHealth);
        }
        catch (Exception exception)
        {
            _worker.RecordInputFault(exception);
        }
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        if (_worker.IsFaulted)
        {
            return;
        }

        try
        {
            // A dead player only closes its membership; death observations are sent only for
            // roster agents.
            if (_knownPlayers.Remove(deadEntityId, out var deadPlayer))
            {
                _worker.ObserveDespawn(_context.CurrentTick, deadPlayer.ArenaIndex, deadEntityId);
                return;
            }

            if (!_knownAgents.TryGetValue(deadEntityId, out var deadEntry))
            {
                return;
            }

            // Killers in neither roster are reported as 0.
            var knownKillerId =
                _knownAgents.ContainsKey(killerEntityId) || _knownPlayers.ContainsKey(killerEntityId) ? killerEntityId : 0;
            _worker.ObserveDeath(_context.CurrentTick, deadEntry.ArenaIndex, knownKillerId, deadEntityId);
            // Removing the agent here keeps RemoveUnseen from sending a second despawn for it on
            // the next tick.
            _knownAgents.Remove(deadEntityId);
            _braveCyclesSeen.Remove(deadEntityId);
        }
        catch (Exception exception)
        {
            _worker.RecordInputFault(exception);
        }
    }

    public void Dispose()
    {
        // This must run before the worker goes away, or combat events would keep reaching it.
        _damageSystem.DamageDealt -= OnDamageDealt;
        _damageSystem.EntityDied -= OnEntityDied;
    }

    private readonly record struct RosterEntry(int ArenaIndex, int TeamId);
}
