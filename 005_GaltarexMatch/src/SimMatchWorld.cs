using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The production <see cref="IMatchWorld"/> (Aldeto.md §8, §9) — the SAME authoritative
/// <see cref="MatchSimulation"/> play advances, scoped to one arena. Commands are built by the
/// shared <see cref="CharacterCommands"/> builders and enqueued onto the simulation's own queue to
/// apply next tick (the §8 seam in action); read-backs come from the match's own snapshot, so the
/// hire resolve, death detection, and both reports work off data the match itself produced.
/// Damage and deaths are attributed by the simulation's own signals, never from
/// positions after the fact.
/// </summary>
public sealed class SimMatchWorld : IMatchWorld
{
    /// <summary>
    /// Caps how far from the arena centre a bot seat may spawn, after subtracting the north
    /// anchor's distance from the centre.
    /// </summary>
    private const float LegacyBotAcquisitionBudget = 90f;

    private readonly MatchSimulation _simulation;
    /// <summary>
    /// The snapshot _masterUnitIds was built from, compared by reference to tell when to rebuild.
    /// </summary>
    private WorldStateSnapshot? _masterUnitsFrom;
    // Built once — CharacterCommands only delegates, so every enqueue below would otherwise
    // allocate a fresh set of closures.
    private CharacterCommands? _commands;
    /// <summary>
    /// Order is seating order, so a player's index here is the seat ordinal passed to the
    /// simulation. Bots are appended later by AdoptBotSeats.
    /// </summary>
    private readonly List<ChallengerSeat> _seats = new();
    /// <summary>
    /// Keyed by the damage source's entity id, and only hits on master units are summed.
    /// </summary>
    private readonly Dictionary<int, float> _damageBySource = new();
    private readonly Dictionary<int, int> _deathsBySeat = new();
    /// <summary>
    /// Entity ids of adopted bot agents. This set dedupes AdoptBotSeats and limits
    /// PatrolLegacySeats to these bots.
    /// </summary>
    private readonly HashSet<int> _botSeatIds = new();
    // Aldeto.md §11 player loss rules — the server's application of them,
    // threaded through the IMatchWorld seam like the rest.
    /// <summary>Seats whose player departed mid-match. Distinct from dead.</summary>
    private readonly HashSet<int> _departedSeats = new();
    /// <summary>Seat id → the tick its owner began piloting the seat's unit.</summary>
    private readonly Dictionary<int, int> _pilotedFromTick = new();
    /// <summary>
    /// Every team-1 entity id in _masterUnitsFrom, living or dead.
    /// </summary>
    private readonly HashSet<int> _masterUnitIds = new();

    public SimMatchWorld(MatchSimulation simulation, int arenaIndex)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        Arena = simulation.GetArenaGeometry(arenaIndex);
        ArenaIndex = Arena.ArenaIndex;
        // Detach must remove both handlers, or the simulation keeps this world reachable and it
        // keeps counting after the match ends.
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
    }

    public int ArenaIndex { get; }
    public ArenaGeometry Arena { get; }
    // The lockstep rate briletec clients already run at.
    public int TickRate => MatchSimulation.TickRate;
    public int CurrentTick => _simulation.CurrentTick;
    public IReadOnlyList<ChallengerSeat> Seats => _seats;

    public void SeatPlayer(int playerId, string displayName, string? talnodorUserId = null, string identityKind = "")
    {
        // _seats.Count is read before the Add, so the ordinal equals this seat's index. Keep this
        // call first.
        _simulation.SeatPlayerInArena(playerId, displayName, ArenaIndex, _seats.Count);
        _seats.Add(new ChallengerSeat(playerId, displayName, false, talnodorUserId, identityKind));
    }

    // A pilot's seat joins the seated list (damage/death attribution and placement order),
    // marked as a bot seat.
    public void SeatPilot(int playerId, string displayName)
    {
        _simulation.SeatPlayerInArena(playerId, displayName, ArenaIndex, _seats.Count);
        _seats.Add(new ChallengerSeat(playerId, displayName, true));
    }

    public void SeatBot(int creatureTemplateId, int seatOrdinal, int tick)
    {
        // This places the bot in a 2×2 formation at the south anchor. Ordinals 0–3 fill its slots,
        // and higher ordinals land in further rows before clamping.
        var (x, z) = SpawnPointResolver.ResolveMember(new PlacementRef(PlacementKind.Region, "south"),
            Arena, seatOrdinal, 4);
        (x, z) = PullIntoAcquisitionRange(x, z);
        SpawnCreature(creatureTemplateId, x, z, teamId: MatchTeams.Challengers, tick);
        // The entity id isn't known until the (deferred) spawn command applies next tick — the host's
        // PostTick reconciliation adopts it then, via AdoptBotSeats.
    }

    public void PatrolLegacySeats(int tick)
    {
        // Runs once every TickRate ticks (every 50th tick), and does nothing before the first
        // snapshot.
        if (tick % TickRate != 0 || _simulation.LastSnapshot is not { } snapshot) return;
        foreach (var agent in snapshot.Agents)
        {
            // Only living adopted bots that are idle with no target are steered. A bot already
            // engaging keeps its own AI.
            if (!agent.IsAlive || !_botSeatIds.Contains(agent.EntityId) ||
                agent.TargetEntityId != 0 || agent.CurrentState != AIState.Idle)
            {
                continue;
            }
            // Picks the nearest living team-1 agent in this arena. Ties go to the lowest entity
            // id, so every run picks the same target.
            var enemy = snapshot.Agents
                .Where(enemy => enemy.IsAlive && enemy.TeamId == MatchTeams.Master && Arena.Contains(enemy.X, enemy.Z))
                .OrderBy(enemy => { var dx = enemy.X - agent.X; var dz = enemy.Z - agent.Z; return dx * dx + dz * dz; })
                .ThenBy(enemy => enemy.EntityId)
                .FirstOrDefault();
            // EntityId 0 means the search came up empty.
            if (enemy.EntityId != 0)
            {
                // The override expires 10 ticks before the next pass. Issued at 100, it expires at
                // 140 and the next pass runs at 150, so the bot's AI resumes in between and a
                // still-idle bot is steered again.
                SetAgentControl(agent.EntityId, "legacy-seat-patrol", AgentControlMode.Move,
                    enemy.X, enemy.Z, 0, tick + TickRate - 10, tick);
            }
        }
    }

    private (float X, float Z) PullIntoAcquisitionRange(float x, float z)
    {
        var offsetX = x - Arena.CenterX;
        var offsetZ = z - Arena.CenterZ;
        var distance = MathF.Sqrt(offsetX * offsetX + offsetZ * offsetZ);
        // A point on the centre is already in range, and returning here keeps distance out of the
        // divisor below.
        if (distance <= 0f) return (x, z);
        // The budget is measured from the north region's anchor: what remains of it after
        // that run is how far from the arena centre a bot may land.
        var (anchorX, anchorZ) = SpawnPointResolver.ResolveAnchor(new PlacementRef(PlacementKind.Region, "north"), Arena);
        var anchorDx = anchorX - Arena.CenterX;
        var anchorDz = anchorZ - Arena.CenterZ;
        var anchorDistance = MathF.Sqrt(anchorDx * anchorDx + anchorDz * anchorDz);
        // An anchor farther out than the budget leaves 0, which pulls the bot onto the centre.
        var reachable = MathF.Max(0f, LegacyBotAcquisitionBudget - anchorDistance);
        if (distance <= reachable) return (x, z);
        // Moves the point along its ray from the centre. A distance of 40 with reachable 30 gives
        // scale 0.75, landing the point 30 out.
        var scale = reachable / distance;
        return Arena.Clamp(
            Arena.CenterX + offsetX * scale,
            Arena.CenterZ + offsetZ * scale,
            inset: 1.5f);
    }

    // Seat-presence rules (Aldeto.md §11). Departure marks the seat departed; piloting records
    // the tick its unit was taken over. A departed seat is absent only while nobody pilots it.
    public void MarkSeatDeparted(int seatId) => _departedSeats.Add(seatId);
    public bool HasDeparted(int seatId) => _departedSeats.Contains(seatId);
    public void MarkSeatPiloted(int seatId, int tick) => _pilotedFromTick[seatId] = tick;
    /// <summary>
    /// -1 means the seat was never piloted.
    /// </summary>
    public int PilotedFromTick(int seatId) =>
        _pilotedFromTick.TryGetValue(seatId, out var tick) ? tick : -1;
    private bool IsAbsent(int seatId) => _departedSeats.Contains(seatId) && !_pilotedFromTick.ContainsKey(seatId);

    // Idempotent — safe to call every tick: the simulation's agent list is the read-back.
    // The arena test keeps out team-0 agents that belong to other arenas of the same simulation.
    public void AdoptBotSeats()
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null) return;
        foreach (var agent in snapshot.Agents)
        {
            if (agent.TeamId != MatchTeams.Challengers || !agent.IsAlive) continue;
            if (!Arena.Contains(agent.X, agent.Z)) continue;
            // HashSet.Add returns false for a known id, so re-running never adds a seat twice. A
            // bot that later dies keeps its seat.
            if (!_botSeatIds.Add(agent.EntityId)) continue;
            // The bot's seat id is its entity id.
            _seats.Add(new ChallengerSeat(agent.EntityId, agent.DisplayName ?? "Bot", IsBot: true));
        }
    }

    // Built once (see the field): the tick closure reads the simulation's current tick on every call.
    private CharacterCommands Commands => _commands ??= new CharacterCommands(
        () => _simulation.CurrentTick,
        _simulation.NextCommandId,
        _simulation.Enqueue);

    // The shared CommandSchedule dates a command no earlier than one step after the
    // simulation's current tick.
    private int NextApplicableTick(int tick) => CommandSchedule.NextTick(_simulation.CurrentTick, tick);
    public void IssueChallengerMove(int seatId, float moveX, float moveZ, bool run, bool jump)
        => Commands.Move(seatId, moveX, moveZ, run, jump);
    public void IssueSelectClass(int seatId, string classId)
    {
        if (string.IsNullOrWhiteSpace(classId)) return;
        // Built directly rather than through Commands, and dated like the other enqueued commands.
        _simulation.Enqueue(new SelectClassInputCommand(
            NextApplicableTick(_simulation.CurrentTick), seatId, classId, _simulation.NextCommandId()));
    }
    public void IssueCastSkill(int seatId, int hotbarSlot, float targetX, float targetZ)
        => Commands.Cast(seatId, hotbarSlot, targetX, targetZ);
    public void IssueChallengerAttack(int seatId, float directionX, float directionZ)
        => Commands.Attack(seatId, directionX, directionZ);

    public void SpawnCreature(int creatureTemplateId, float x, float z, int teamId, int tick)
    {
        // Clamped into the hold before the spawn is enqueued.
        var (cx, cz) = Arena.Clamp(x, z, inset: 1.5f);
        // Dated from the caller's tick, but never earlier than one step after the simulation's
        // current tick.
        _simulation.Enqueue(new SpawnCreatureCommand(
            NextApplicableTick(tick), ArenaIndex, creatureTemplateId, teamId, cx, cz, DirectionDegrees: 0, _simulation.NextCommandId()));
    }

    public int CountLiveMasterUnits()
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null) return 0;
        var count = 0;
        foreach (var agent in snapshot.Agents)
            if (agent.IsAlive && agent.TeamId == MatchTeams.Master && Arena.Contains(agent.X, agent.Z)) count++;
        return count;
    }

    public int CountLiveChallengers()
    {
        var snapshot = _simulation.LastSnapshot;
        // Before the first snapshot, every seat counts as alive.
        if (snapshot is null) return _seats.Count;
        var count = 0;
        // A departed player's seat that nobody pilots doesn't count (Aldeto.md §11),
        // even while its unit still stands.
        foreach (var player in snapshot.Players)
        {
            if (player.IsAlive && !IsAbsent(player.PlayerId) && Arena.Contains(player.X, player.Y)) count++;
        }
        foreach (var agent in snapshot.Agents)
            if (agent.IsAlive && agent.TeamId == MatchTeams.Challengers && Arena.Contains(agent.X, agent.Z)) count++;
        return count;
    }

    // The living player seats, ordered. The loop's "checkpoint clears eligible seats" (§11.4)
    // needs WHICH seats lived, not how many.
    public IReadOnlyList<int> LiveChallengerSeatIds()
    {
        var snapshot = _simulation.LastSnapshot;
        var ids = new List<int>();
        // Unlike CountLiveChallengers, a missing snapshot means no live seats.
        if (snapshot is null) return ids;
        foreach (var player in snapshot.Players)
            if (player.IsAlive && !IsAbsent(player.PlayerId) && Arena.Contains(player.X, player.Y)) ids.Add(player.PlayerId);
        // Bot agents are not counted here.
        ids.Sort();
        // Sorted ascending so the order doesn't depend on snapshot order.
        return ids;
    }

    public int CountChallengersWithin(float x, float z, float radiusMeters)
    {
        var count = 0;
        ForEachChallengerWithin(x, z, radiusMeters, _ => count++);
        return count;
    }

    public int DamageChallengersWithin(float x, float z, float radiusMeters, float damage)
    {
        // Queued as environmental damage for the simulation to apply.
        var hits = 0;
        ForEachChallengerWithin(x, z, radiusMeters, entityId =>
        {
            // Damage lands when the simulation applies the queue, so the return value counts
            // queued hits.
            _simulation.QueueEnvironmentalDamage(entityId, damage);
            hits++;
        });
        return hits;
    }

    public bool IsBossAlive(int creatureTemplateId)
    {
        var snapshot = _simulation.LastSnapshot;
        // Template id 0 never names a boss.
        if (snapshot is null || creatureTemplateId == 0) return false;
        foreach (var agent in snapshot.Agents)
            if (agent.IsAlive && agent.TeamId == MatchTeams.Master && agent.CreatureTemplateId == creatureTemplateId && Arena.Contains(agent.X, agent.Z)) return true;
        return false;
    }

    public void SetAgentControl(int agentEntityId, string ownerSessionId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int expiresAtTick, int tick)
    {
        _simulation.Enqueue(new AgentControlCommand(
            NextApplicableTick(tick), agentEntityId,
            new AgentControlOverride(ownerSessionId, mode, destX, destZ, targetEntityId, expiresAtTick), _simulation.NextCommandId()));
    }

    public void ShowBanner(string message)
    {
    }

    public int GetUnitCost(int creatureTemplateId)
    {
        // A template the catalogue can't resolve still costs 1, never zero.
        return _simulation.TryGetCreature(creatureTemplateId, out var creature) && creature is not null
            ? UnitCostModel.Evaluate(creature.MaxHealth, creature.AttackDamage, creature.MoveSpeed)
            : 1;
    }

    // Resolved from the last snapshot and read by the host in its OnMatchEnded override
    // (breakout.md §7.3) — never back through the generic loop.
    public IReadOnlyList<ChallengerResult> BuildChallengerResults()
    {
        var snapshot = _simulation.LastSnapshot;
        var results = new List<ChallengerResult>(_seats.Count);
        foreach (var seat in _seats)
        {
            var lived = false;
            // Aldeto.md §11: a departed seat never counts as surviving.
            if (snapshot is not null && !_departedSeats.Contains(seat.Id))
            {
                // Player seats match a player and bot seats match an agent, both by id. With no
                // snapshot, every seat reports not lived.
                foreach (var player in snapshot.Players)
                    if (player.PlayerId == seat.Id) { lived = player.IsAlive; break; }
                if (!lived)
                    foreach (var agent in snapshot.Agents)
                        if (agent.EntityId == seat.Id) { lived = agent.IsAlive; break; }
            }
            // Seats with no recorded damage or deaths report 0, and an unpiloted seat reports tick
            // -1.
            results.Add(new ChallengerResult(
                seat.Id,
                seat.DisplayName,
                seat.IsBot,
                lived,
                _damageBySource.GetValueOrDefault(seat.Id),
                _deathsBySeat.GetValueOrDefault(seat.Id),
                seat.TalnodorUserId,
                seat.IdentityKind,
                PilotedFromTick(seat.Id)));
        }
        return results;
    }

    /// <summary>
    /// Idempotent — detaches the simulation handlers this world attached. The host calls this
    /// on every match end AND on every Reset: an abort never reports, but it still discards
    /// the world, and the next match attaches a fresh one.
    /// </summary>
    public void Detach()
    {
        // Removing a handler that isn't attached does nothing, so repeat calls are harmless.
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
    }

    // Walks living players and team-0 agents only; master units (team 1) are never visited.
    private void ForEachChallengerWithin(float x, float z, float radiusMeters, Action<int> visit)
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null) return;
        // Distances are compared squared to skip a square root, so a 3 m radius compares against
        // 9.
        var radiusSquared = radiusMeters * radiusMeters;
        foreach (var player in snapshot.Players)
            if (player.IsAlive && WithinSquared(player.X, player.Y, x, z, radiusSquared)) visit(player.PlayerId);
        foreach (var agent in snapshot.Agents)
            if (agent.IsAlive && agent.TeamId == MatchTeams.Challengers && WithinSquared(agent.X, agent.Z, x, z, radiusSquared))
                visit(agent.EntityId);
    }

    private static bool WithinSquared(float ax, float az, float bx, float bz, float radiusSquared)
    {
        var dx = ax - bx;
        var dz = az - bz;
        return dx * dx + dz * dz <= radiusSquared;
    }

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        // Only damage to master units from a nonzero source counts toward a seat's total.
        if (sourceId == 0 || !IsMasterUnit(targetId)) return;
        _damageBySource[sourceId] = _damageBySource.GetValueOrDefault(sourceId) + amount;
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        foreach (var seat in _seats)
        {
            // Deaths of unseated entities are ignored. There is one seat per id, so the loop stops
            // at the first match.
            if (seat.Id != deadEntityId) continue;
            _deathsBySeat[deadEntityId] = _deathsBySeat.GetValueOrDefault(deadEntityId) + 1;
            return;
        }
    }

    public bool IsMasterUnit(int entityId)
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null) return false;
        // The set is rebuilt only when a new snapshot object appears, so many damage events in one
        // tick share one scan. Units spawned since that snapshot aren't listed yet.
        if (!ReferenceEquals(snapshot, _masterUnitsFrom))
        {
            _masterUnitIds.Clear();
            foreach (var agent in snapshot.Agents)
                if (agent.TeamId == MatchTeams.Master) _masterUnitIds.Add(agent.EntityId);
            _masterUnitsFrom = snapshot;
        }
        return _masterUnitIds.Contains(entityId);
    }
}
