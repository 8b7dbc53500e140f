/*
 * Turns game events from other threads into relationship updates, morale commands and queryable
 * social facts. The Observe methods record each event under one lock, and Pump drains those
 * events, applies them to per-arena rosters and engines, advances the engines, then publishes
 * commands and rebuilds facts. Facts, health counters and the last fault message each have their
 * own lock or Interlocked access, so they can be read while Pump runs. Once any fault is recorded
 * the worker stops taking observations and Pump returns at once; nothing in this class clears that
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using BrileTec.Simulation.Input;

namespace BrileTec.Social;

/// <summary>
/// Owns one relationship engine per arena and advances each engine by a fixed
/// 0.1s step once per <see cref="Pump"/>, then publishes morale commands and
/// refreshes the cached social facts. Observations are appended into a private
/// bounded queue and drained by Pump. When the queue is full the worker
/// overwrites the oldest pending observation instead of blocking or growing.
/// </summary>
public sealed class RelationshipWorker : IDisposable
{
    /// <summary>
    /// Sets both the ring capacity and the starting capacity of the drain list, so a full drain
    /// fits the list without it growing.
    /// </summary>
    internal const int MaxObservationsPerDrain = 2048;

    private readonly Action<ICommand> _publish;
    /// <summary>
    /// Receives the arena index and a fault callback, and is called lazily the first time an arena
    /// appears in an observation.
    /// </summary>
    private readonly Func<int, Action<Exception>, IRelationshipEngineFacade> _engineFactory;
    /// <summary>
    /// Ticks added to the current tick to get the issue tick of each morale command; the
    /// constructor raises values below 1 to 1.
    /// </summary>
    private readonly int _commandLeadTicks;
    /// <summary>
    /// How long a morale command stays valid after its issue tick; the constructor raises values
    /// below 2 to 2.
    /// </summary>
    private readonly int _moraleTtlTicks;
    private readonly Func<int>? _authoritativeTickProvider;
    /// <summary>
    /// Fallback command id counter used only when no allocator is given; it is pre-incremented, so
    /// the first id is 1.
    /// </summary>
    private int _nextCommandId;
    private readonly Func<int>? _commandIdAllocator;

    /// <summary>
    /// Recomputed by Pump after each drain as the sum of all roster sizes; the volatile read lets
    /// other threads poll it.
    /// </summary>
    public int TrackedEntityCount => Volatile.Read(ref _trackedEntityCount);
    private int _trackedEntityCount;
    /// <summary>
    /// Stored as an int so it can be set with Interlocked.Exchange and read with Volatile.Read; 1
    /// means faulted.
    /// </summary>
    private int _faulted;
    private long _droppedObservationCount;
    private long _rosterTruncationCount;
    private long _pumpFaultCount;
    private long _inputFaultCount;
    private long _lastPumpDurationTicks;
    private long _maxPumpDurationTicks;
    private string? _lastFault;

    /// <summary>
    /// A same-team hit marks the victim as betrayed until the hit tick plus this value, e.g. a hit
    /// at tick 1000 stays a betrayal until tick 1500.
    /// </summary>
    private const int BetrayalMemoryTicks = 500;
    /// <summary>
    /// Arenas with more entities than this skip the all-pairs fact scan, which would cost a squared
    /// number of engine hint lookups.
    /// </summary>
    public const int MaxFactRosterSize = 64;

    /// <summary>
    /// Every arena engine is advanced by this fixed step per Pump, whatever real time has passed.
    /// </summary>
    private readonly TimeSpan _advanceStep = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Guards only the pending ring; the Pump-side rosters and engines are used without it.
    /// </summary>
    private readonly object _sync = new();
    private readonly ObservationRing _pending = new(MaxObservationsPerDrain);
    private readonly List<Observation> _draining = new(MaxObservationsPerDrain);
    private readonly Dictionary<int, IRelationshipEngineFacade> _engines = new();
    private readonly Dictionary<int, ArenaRoster> _rosters = new();
    private readonly List<int> _arenaScratch = new();
    /// <summary>
    /// Guards only _lastFault, so Health can read the message without waiting on the observation
    /// lock.
    /// </summary>
    private readonly object _healthSync = new();
    /// <summary>
    /// Guards _facts, which Pump writes and TryGetSocialFact reads.
    /// </summary>
    private readonly object _factSync = new();
    private readonly Dictionary<int, SocialFact> _facts = new();
    /// <summary>
    /// Per-team running sum and count of squad confidence, reset for each arena and used to derive
    /// faction mood.
    /// </summary>
    private readonly Dictionary<int, (double Sum, int Count)> _teamMoodScratch = new();

    /// <summary>
    /// Reset at the start of each Pump's arena pass and set if any arena exceeded
    /// MaxFactRosterSize.
    /// </summary>
    public bool FactsTruncated { get; private set; }

    public RelationshipWorker(
        Action<ICommand> publish,
        int commandLeadTicks = 2,
        int moraleTtlTicks = 25,
        Func<int>? authoritativeTickProvider = null,
        Func<int>? commandIdAllocator = null)
        : this(publish, (_, reportFault) => new RelationshipEngineFacade(reportFault!),
            commandLeadTicks, moraleTtlTicks, authoritativeTickProvider, commandIdAllocator)
    {
    }

    internal RelationshipWorker(
        Action<ICommand> publish,
        Func<int, Action<Exception>, IRelationshipEngineFacade> engineFactory,
        int commandLeadTicks = 2,
        int moraleTtlTicks = 25,
        Func<int>? authoritativeTickProvider = null,
        Func<int>? commandIdAllocator = null)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _engineFactory = engineFactory ?? throw new ArgumentNullException(nameof(engineFactory));
        _commandLeadTicks = Math.Max(1, commandLeadTicks);
        _moraleTtlTicks = Math.Max(2, moraleTtlTicks);
        _authoritativeTickProvider = authoritativeTickProvider;
        _commandIdAllocator = commandIdAllocator;
    }

    /// <summary>
    /// Counts only commands published by EmitMorale since construction.
    /// </summary>
    public int PublishedCommandCount { get; private set; }

    public bool IsFaulted => Volatile.Read(ref _faulted) != 0;

    public RelationshipWorkerHealth Health
    {
        // The pending count, fault message and counters are read one at a time under separate
        // locks or atomics, so the result is not one atomic snapshot.
        get
        {
            int pending;
            lock (_sync)
            {
                pending = _pending.Count;
            }

            string? lastFault;
            lock (_healthSync)
            {
                lastFault = _lastFault;
            }

            return new RelationshipWorkerHealth(
                IsFaulted,
                Interlocked.Read(ref _droppedObservationCount),
                Interlocked.Read(ref _rosterTruncationCount),
                Interlocked.Read(ref _pumpFaultCount),
                Interlocked.Read(ref _inputFaultCount),
                TimeSpan.FromTicks(Interlocked.Read(ref _lastPumpDurationTicks)),
                TimeSpan.FromTicks(Interlocked.Read(ref _maxPumpDurationTicks)),
                pending,
                lastFault);
        }
    }

    /// <summary>
    /// Fear of the last attacker is multiplied by this when an entity completes a brave action, so
    /// 0.5 halves it.
    /// </summary>
    internal const float BraveFearScale = 0.5f;

    /// <summary>
    /// Names must carry the "social." prefix and match one case exactly; unknown names, unknown
    /// entities and entities removed by despawn or death give false with value 0. Entity ids are
    /// returned as doubles.
    /// </summary>
    public bool TryGetSocialFact(int entityId, string factName, out double value)
    {
        value = 0d;
        if (string.IsNullOrEmpty(factName) ||
            !factName.StartsWith("social.", StringComparison.Ordinal))
        {
            return false;
        }

        lock (_factSync)
        {
            if (!_facts.TryGetValue(entityId, out SocialFact fact))
            {
                return false;
            }

            switch (factName)
            {
                case "social.topGrudge":
                    value = fact.TopGrudgeId;
                    return true;
                case "social.topGrudgeIntensity":
                    value = fact.TopGrudgeIntensity;
                    return true;
                case "social.strongestBond":
                    value = fact.StrongestBondId;
                    return true;
                case "social.strongestBondStrength":
                    value = fact.StrongestBondStrength;
                    return true;
                case "social.squadConfidence":
                    value = fact.SquadConfidence;
                    return true;
                case "social.recentBetrayal":
                    value = fact.RecentBetrayal ? 1d : 0d;
                    return true;
                case "social.factionMood":
                    value = fact.FactionMood;
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Uses a courage of 1 when none is given.
    /// </summary>
    public void ObserveSpawn(int tick, int arenaIndex, int entityId, int teamId)
        => ObserveSpawn(tick, arenaIndex, entityId, teamId, 1f);

    public void ObserveSpawn(int tick, int arenaIndex, int entityId, int teamId, float courage)
    {
        Observation observation = new(ObservationKind.Spawn, tick, arenaIndex, entityId, teamId, 0, courage, 0f);
        Append(in observation);
    }

    /// <summary>
    /// Players join the roster and get relationships like other entities, but no courage and never
    /// a morale command.
    /// </summary>
    public void ObservePlayerPresence(int tick, int arenaIndex, int playerId, int teamId)
    {
        Observation observation = new(ObservationKind.PlayerSpawn, tick, arenaIndex, playerId, teamId, 0, 0f, 0f);
        Append(in observation);
    }

    public void ObserveBraveCompleted(int tick, int arenaIndex, int entityId)
    {
        Observation observation = new(ObservationKind.BraveCompleted, tick, arenaIndex, entityId, 0, 0, 0f, 0f);
        Append(in observation);
    }

    public void ObserveDespawn(int tick, int arenaIndex, int entityId)
    {
        Observation observation = new(ObservationKind.Despawn, tick, arenaIndex, entityId, 0, 0, 0f, 0f);
        Append(in observation);
    }

    /// <summary>
    /// The attacker goes in EntityId and the victim in TargetId, while Amount and MaxHealth carry
    /// the raw damage and the victim's maximum health.
    /// </summary>
    public void ObserveDamage(int tick, int arenaIndex, int attackerId, int victimId, float amount, float victimMaxHealth)
    {
        Observation observation = new(
            ObservationKind.Damage,
            tick,
            arenaIndex,
            attackerId,
            0,
            victimId,
            amount,
            victimMaxHealth);
        Append(in observation);
    }

    /// <summary>
    /// A killerId of 0 stands for a death with no killer, which skips crediting the kill in
    /// ApplyObservation.
    /// </summary>
    public void ObserveDeath(int tick, int arenaIndex, int killerId, int victimId)
    {
        Observation observation = new(ObservationKind.Death, tick, arenaIndex, killerId, 0, victimId, 0f, 0f);
        Append(in observation);
    }

    public void Pump(int currentTick)
    {
        // A faulted worker does nothing, and since faults clear the queue no stale events remain
        // to replay.
        if (IsFaulted)
        {
            return;
        }

        long started = Stopwatch.GetTimestamp();
        try
        {
            lock (_sync)
            {
                // Copying the ring into a separate list keeps the lock held only for the copy, so
                // Observe calls are not blocked while the engines run.
                _pending.DrainTo(_draining);
            }

            foreach (Observation observation in _draining)
            {
                ApplyObservation(in observation);
                // A fault raised through the engine callback during an observation stops the pump
                // before any further events are applied.
                if (IsFaulted)
                {
                    return;
                }
            }

            FactsTruncated = false;
            int trackedEntities = 0;
            foreach (ArenaRoster tracked in _rosters.Values)
            {
                trackedEntities += tracked.Entities.Count;
            }

            Volatile.Write(ref _trackedEntityCount, trackedEntities);

            _arenaScratch.Clear();
            _arenaScratch.AddRange(_engines.Keys);
            // Sorting the arena ids, and later each roster's entity ids, gives a fixed processing
            // order and therefore a repeatable order of published commands.
            _arenaScratch.Sort();
            foreach (int arenaIndex in _arenaScratch)
            {
                IRelationshipEngineFacade engine = _engines[arenaIndex];
                // Arenas whose rosters are empty are not advanced, so their engines sit idle until
                // an entity spawns again.
                if (!_rosters.TryGetValue(arenaIndex, out ArenaRoster? roster) || roster.Entities.Count == 0)
                {
                    continue;
                }

                // A false result ends this Pump for all remaining arenas, leaving their morale and
                // facts unchanged until the next call.
                if (!engine.Advance(_advanceStep))
                {
                    return;
                }

                // EmitScratch is refilled here because RemoveEntityState borrows it as a temporary
                // list during the drain.
                roster.EmitScratch.Clear();
                roster.EmitScratch.AddRange(roster.Entities.Keys);
                roster.EmitScratch.Sort();
                EmitMorale(engine, roster, currentTick);
                if (IsFaulted)
                {
                    return;
                }

                RefreshFacts(engine, roster, currentTick);
                if (IsFaulted)
                {
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            RecordPumpFault(exception);
        }
        finally
        {
            // Clearing in finally keeps drained events from being applied again on the next call,
            // even after an early return.
            _draining.Clear();
            RecordPumpDuration(Stopwatch.GetElapsedTime(started));
        }
    }

    private void Append(in Observation observation)
    {
        if (IsFaulted)
        {
            return;
        }

        lock (_sync)
        {
            // Checked again under the lock because a fault can be recorded between the first check
            // and taking the lock; RecordFault clears the queue under the same lock.
            if (IsFaulted)
            {
                return;
            }

            // A full ring drops its oldest event to make room, and each drop is counted for
            // Health.
            if (_pending.EnqueueOverwriteOldest(in observation))
            {
                Interlocked.Increment(ref _droppedObservationCount);
            }
        }
    }

    private void ApplyObservation(in Observation observation)
    {
        // Engines and rosters are created on first sight of an arena, even for events that are
        // later ignored.
        IRelationshipEngineFacade engine = GetEngine(observation.ArenaIndex);
        ArenaRoster roster = GetRoster(observation.ArenaIndex);
        switch (observation.Kind)
        {
            case ObservationKind.Spawn:
            case ObservationKind.PlayerSpawn:
                // A second spawn for an id already in the roster is ignored, keeping its first
                // team.
                if (!roster.Entities.TryAdd(observation.EntityId, observation.TeamId))
                {
                    return;
                }

                if (observation.Kind == ObservationKind.PlayerSpawn)
                {
                    roster.Players.Add(observation.EntityId);
                }
                else if (!engine.SetCourage(observation.EntityId, observation.Amount))
                {
                    return;
                }

                // Each new entity gets a relationship in both directions with every entity already
                // present, marked by whether their teams match; a false result from the engine
                // stops the loop.
                foreach ((int existing, int existingTeam) in roster.Entities)
                {
                    if (existing == observation.EntityId)
                    {
                        continue;
                    }

                    bool sameTeam = existingTeam == observation.TeamId;
                    if (!engine.DefineRelationship(observation.EntityId, existing, sameTeam) ||
                        !engine.DefineRelationship(existing, observation.EntityId, sameTeam))
                    {
                        return;
                    }
                }
                break;
            case ObservationKind.Despawn:
                RemoveEntityState(roster, observation.EntityId);
                engine.RemoveEntity(observation.EntityId);
                break;
            case ObservationKind.Damage:
                // Self-damage, non-finite or non-positive amounts, and damage between entities not
                // in this arena's roster are dropped.
                if (observation.EntityId == observation.TargetId
                    || !float.IsFinite(observation.Amount)
                    || observation.Amount <= 0f
                    || !roster.Entities.ContainsKey(observation.EntityId)
                    || !roster.Entities.ContainsKey(observation.TargetId))
                {
                    return;
                }

                // Damage becomes a percentage of the victim's maximum health, e.g. 25 on a 200
                // maximum gives 12.5; without a positive maximum the raw amount is used.
                float normalizedDamage = observation.MaxHealth > 0f
                    ? observation.Amount / observation.MaxHealth * 100f
                    : observation.Amount;
                roster.LastAttacker[observation.TargetId] = observation.EntityId;
                // Attacker and victim on the same team counts as a betrayal.
                if (roster.Entities[observation.EntityId] == roster.Entities[observation.TargetId])
                {
                    roster.BetrayalUntilTick[observation.TargetId] = observation.Tick + BetrayalMemoryTicks;
                }
                engine.RecordAttack(observation.EntityId, observation.TargetId, normalizedDamage);
                break;
            case ObservationKind.BraveCompleted:
                // The fear reduction needs a remembered attacker that is still in the roster.
                if (roster.LastAttacker.TryGetValue(observation.EntityId, out int lastAttacker) &&
                    roster.Entities.ContainsKey(lastAttacker))
                {
                    engine.ScaleFear(observation.EntityId, lastAttacker, BraveFearScale);
                }
                break;
            case ObservationKind.Death:
                // If the engine rejects the kill, the victim stays in the roster and in the
                // engine.
                if (observation.EntityId != 0 && !engine.RecordDeath(observation.EntityId, observation.TargetId))
                {
                    return;
                }

                RemoveEntityState(roster, observation.TargetId);
                engine.MarkDeadAndRemove(observation.TargetId);
                break;
        }
    }

    /// <summary>
    /// Besides the entity's own entries, this forgets the entity as anyone's last attacker, so
    /// morale and facts never target an id that has left.
    /// </summary>
    private void RemoveEntityState(ArenaRoster roster, int entityId)
    {
        roster.Entities.Remove(entityId);
        roster.Players.Remove(entityId);
        roster.LastAttacker.Remove(entityId);
        roster.BetrayalUntilTick.Remove(entityId);
        roster.FactScratch.Remove(entityId);
        // The ids to forget are gathered first because a dictionary cannot be changed while it is
        // being enumerated.
        roster.EmitScratch.Clear();
        foreach ((int victim, int attacker) in roster.LastAttacker)
        {
            if (attacker == entityId)
            {
                roster.EmitScratch.Add(victim);
            }
        }

        foreach (int victim in roster.EmitScratch)
        {
            roster.LastAttacker.Remove(victim);
        }

        lock (_factSync)
        {
            _facts.Remove(entityId);
        }
    }

    private void EmitMorale(IRelationshipEngineFacade engine, ArenaRoster roster, int currentTick)
    {
        // With lead 2 and current tick 100 the issue tick is 102; if the authoritative tick is 105
        // it becomes 107, so commands are never issued for a tick already passed.
        int issueTick = currentTick + _commandLeadTicks;
        if (_authoritativeTickProvider is not null)
        {
            issueTick = Math.Max(issueTick, _authoritativeTickProvider() + _commandLeadTicks);
        }

        foreach (int agent in roster.EmitScratch)
        {
            // Only non-player agents with a living last attacker and an engine hint toward it get
            // a command.
            if (roster.Players.Contains(agent) ||
                !roster.LastAttacker.TryGetValue(agent, out int preferredTarget) ||
                !roster.Entities.ContainsKey(preferredTarget) ||
                !engine.TryGetHint(agent, preferredTarget, out SocialRelationshipHint hint))
            {
                continue;
            }

            // Aggression is 1 plus half of confidence minus avoidance, e.g. confidence 0.6 and
            // avoidance 0.2 give 1.2.
            float aggression = 1f + MathF.FusedMultiplyAdd(0.5f,
                hint.Confidence - hint.Avoidance, 0f);
            aggression = Math.Clamp(aggression, 0.5f, 1.5f);
            // Stored as fixed point with 256 as 1.0, so 1.2 becomes round(307.2) = 307, always
            // within 128 to 384.
            ushort aggressionQ8 = (ushort)Math.Clamp((int)MathF.Round(aggression * 256f), 128, 384);
            // A target of 0 tells the agent to keep its morale change without a preferred target.
            int preferred = hint.ShouldAttack ? preferredTarget : 0;
            _publish(new SetAgentMoraleCommand(
                issueTick,
                agent,
                aggressionQ8,
                preferred,
                issueTick + _moraleTtlTicks,
                _commandIdAllocator?.Invoke() ?? ++_nextCommandId));
            PublishedCommandCount++;
        }
    }

    /// <summary>
    /// Builds one fact per roster entity from engine hints, then gives each the mean squad
    /// confidence of its team in this arena as faction mood. Facts are staged in FactScratch and
    /// copied into _facts in one locked pass, so readers never see a half-built arena.
    /// </summary>
    private void RefreshFacts(IRelationshipEngineFacade engine, ArenaRoster roster, int currentTick)
    {
        bool scanAllPairs = roster.EmitScratch.Count <= MaxFactRosterSize;
        if (!scanAllPairs)
        {
            FactsTruncated = true;
            Interlocked.Increment(ref _rosterTruncationCount);
        }

        _teamMoodScratch.Clear();
        roster.FactScratch.Clear();
        foreach (int agent in roster.EmitScratch)
        {
            int team = roster.Entities[agent];
            SocialFact fact = default;
            // Betrayal only counts while the current tick is before the stored expiry.
            fact.RecentBetrayal = roster.BetrayalUntilTick.TryGetValue(agent, out int until) && currentTick < until;
            double confidenceSum = 0d;
            int confidenceCount = 0;
            if (scanAllPairs)
            {
                foreach (int other in roster.EmitScratch)
                {
                    if (other == agent || !engine.TryGetHint(agent, other, out SocialRelationshipHint hint))
                    {
                        continue;
                    }

                    bool ally = roster.Entities[other] == team;
                    if (ally)
                    {
                        // Allies compete on cooperation and enemies on aggression; ties go to the
                        // lower id, and since the search starts from zero a bond or grudge stays
                        // at its default unless some hint reaches at least zero.
                        if (hint.Cooperation > fact.StrongestBondStrength ||
                            hint.Cooperation == fact.StrongestBondStrength && other < fact.StrongestBondId)
                        {
                            fact.StrongestBondStrength = hint.Cooperation;
                            fact.StrongestBondId = other;
                        }
                    }
                    else
                    {
                        if (hint.Aggression > fact.TopGrudgeIntensity ||
                            hint.Aggression == fact.TopGrudgeIntensity && other < fact.TopGrudgeId)
                        {
                            fact.TopGrudgeIntensity = hint.Aggression;
                            fact.TopGrudgeId = other;
                        }

                        // Squad confidence averages confidence toward enemies only; with no enemy
                        // hints it is 0.
                        confidenceSum += hint.Confidence;
                        confidenceCount++;
                    }
                }
            }
            else if (roster.LastAttacker.TryGetValue(agent, out int lastAttacker) &&
                     roster.Entities.ContainsKey(lastAttacker) &&
                     engine.TryGetHint(agent, lastAttacker, out SocialRelationshipHint attackerHint))
            {
                fact.TopGrudgeId = lastAttacker;
                fact.TopGrudgeIntensity = attackerHint.Aggression;
                confidenceSum = attackerHint.Confidence;
                confidenceCount = 1;
            }

            fact.SquadConfidence = confidenceCount > 0 ? confidenceSum / confidenceCount : 0d;
            (double Sum, int Count) aggregate = _teamMoodScratch.TryGetValue(team, out var value)
                ? value
                : (0d, 0);
            // Each agent adds its squad confidence to its team's total, e.g. team members with 0.4
            // and 0.8 give a faction mood of 0.6.
            _teamMoodScratch[team] = (aggregate.Sum + fact.SquadConfidence, aggregate.Count + 1);
            roster.FactScratch[agent] = fact;
        }

        lock (_factSync)
        {
            foreach ((int agent, SocialFact fact) in roster.FactScratch)
            {
                SocialFact updated = fact;
                (double sum, int count) = _teamMoodScratch[roster.Entities[agent]];
                updated.FactionMood = count > 0 ? sum / count : 0d;
                _facts[agent] = updated;
            }
        }
    }

    private IRelationshipEngineFacade GetEngine(int arenaIndex)
    {
        if (!_engines.TryGetValue(arenaIndex, out IRelationshipEngineFacade? engine))
        {
            // The worker's pump-fault recorder is handed to the engine so faults it reports stop
            // the worker like thrown exceptions.
            engine = _engineFactory(arenaIndex, RecordPumpFault)
                ?? throw new InvalidOperationException("The relationship engine factory returned null.");
            _engines[arenaIndex] = engine;
        }

        return engine;
    }

    private ArenaRoster GetRoster(int arenaIndex)
    {
        if (!_rosters.TryGetValue(arenaIndex, out ArenaRoster? roster))
        {
            roster = new ArenaRoster();
            _rosters[arenaIndex] = roster;
        }

        return roster;
    }

    /// <summary>
    /// Disposes every engine and empties all state; the fault flag and counters are left as they
    /// are.
    /// </summary>
    public void Dispose()
    {
        foreach (IRelationshipEngineFacade engine in _engines.Values)
        {
            engine.Dispose();
        }

        _engines.Clear();
        _rosters.Clear();
        _arenaScratch.Clear();
        _draining.Clear();
        lock (_sync)
        {
            _pending.Clear();
        }

        lock (_factSync)
        {
            _facts.Clear();
        }
    }

    internal void RecordInputFault(Exception exception)
        => RecordFault(exception, pumpFault: false);

    private void RecordPumpFault(Exception exception)
        => RecordFault(exception, pumpFault: true);

    /// <summary>
    /// Records the fault message, capped at 512 characters, raises the faulted flag and empties the
    /// pending queue so no further events are applied.
    /// </summary>
    private void RecordFault(Exception exception, bool pumpFault)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (pumpFault)
        {
            Interlocked.Increment(ref _pumpFaultCount);
        }
        else
        {
            Interlocked.Increment(ref _inputFaultCount);
        }

        Interlocked.Exchange(ref _faulted, 1);
        string message = exception.GetType().Name + ": " + exception.Message;
        if (message.Length > 512)
        {
            message = message.Substring(0, 512);
        }

        lock (_healthSync)
        {
            _lastFault = message;
        }

        lock (_sync)
        {
            _pending.Clear();
        }
    }

    /// <summary>
    /// Durations are clamped at zero, and the maximum is raised with a compare-exchange loop that
    /// retries until the stored value is at least this duration.
    /// </summary>
    private void RecordPumpDuration(TimeSpan duration)
    {
        long ticks = Math.Max(0L, duration.Ticks);
        Interlocked.Exchange(ref _lastPumpDurationTicks, ticks);
        long current = Interlocked.Read(ref _maxPumpDurationTicks);
        while (ticks > current)
        {
            long observed = Interlocked.CompareExchange(ref _maxPumpDurationTicks, ticks, current);
            if (observed == current)
            {
                return;
            }

            current = observed;
        }
    }

    /// <summary>
    /// One shape for every event kind; EntityId is the actor or killer, TargetId the victim, and
    /// Amount holds courage or damage.
    /// </summary>
    private readonly record struct Observation(
        ObservationKind Kind,
        int Tick,
        int ArenaIndex,
        int EntityId,
        int TeamId,
        int TargetId,
        float Amount,
        float MaxHealth);

    /// <summary>
    /// Fixed-size FIFO ring with _head at the oldest item and the newest at _head plus Count minus
    /// one, modulo capacity.
    /// </summary>
    private sealed class ObservationRing(int capacity)
    {
        private readonly Observation[] _items = capacity > 0
            ? new Observation[capacity]
            : throw new ArgumentOutOfRangeException(nameof(capacity));
        private int _head;

        public int Count { get; private set; }

        public bool EnqueueOverwriteOldest(in Observation observation)
        {
            // When full, the tail slot equals the head slot, so writing there replaces the oldest
            // item and moving head forward makes the new item the newest; with capacity 4 and head
            // 1, the write goes to slot 1 and head becomes 2.
            bool overwrote = Count == _items.Length;
            if (overwrote)
            {
                _items[_head] = observation;
                _head = (_head + 1) % _items.Length;
                return true;
            }

            int tail = (_head + Count) % _items.Length;
            _items[tail] = observation;
            Count++;
            return false;
        }

        /// <summary>
        /// Copies items oldest first into the list, replacing its contents, then empties the ring.
        /// </summary>
        public void DrainTo(List<Observation> destination)
        {
            destination.Clear();
            for (int offset = 0; offset < Count; offset++)
            {
                destination.Add(_items[(_head + offset) % _items.Length]);
            }

            Clear();
        }

        public void Clear()
        {
            _head = 0;
            Count = 0;
        }
    }

    /// <summary>
    /// Per-arena state kept only on the Pump side.
    /// </summary>
    private sealed class ArenaRoster
    {
        /// <summary>
        /// Maps entity id to team id.
        /// </summary>
        public Dictionary<int, int> Entities { get; } = new();
        public HashSet<int> Players { get; } = new();
        /// <summary>
        /// Maps victim id to the id of the entity that last damaged it.
        /// </summary>
        public Dictionary<int, int> LastAttacker { get; } = new();
        public Dictionary<int, int> BetrayalUntilTick { get; } = new();
        /// <summary>
        /// Sorted entity ids for the current Pump, also borrowed as a temporary list by
        /// RemoveEntityState.
        /// </summary>
        public List<int> EmitScratch { get; } = new();
        public Dictionary<int, SocialFact> FactScratch { get; } = new();
    }

    private enum ObservationKind : byte
    {
        Spawn,
        Despawn,
        Damage,
        Death,
        PlayerSpawn,
        BraveCompleted,
    }

    /// <summary>
    /// Entity ids and values exposed by TryGetSocialFact; zero fields mean no value was found.
    /// </summary>
    private struct SocialFact
    {
        public int TopGrudgeId;
        public double TopGrudgeIntensity;
        public int StrongestBondId;
        public double StrongestBondStrength;
        public double SquadConfidence;
        public double FactionMood;
        public bool RecentBetrayal;
    }
}
