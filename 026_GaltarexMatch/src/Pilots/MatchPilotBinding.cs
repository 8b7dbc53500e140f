/*
 * Each completed tick, the binding turns the simulation's last snapshot into per-seat views, runs
 * each due seat's brain, lets navigation adjust the result, and issues it as match commands. The
 * enemy list and the focus target are built once per tick and shared by every seat deciding that
 * tick. The ally list is rebuilt per seat because it leaves out the seat itself. Both lists are
 * reused scratch buffers that each view references directly, so a view kept past its IntentDecided
 * call will later show other data. The rally point is resolved once, in the constructor, as a
 * single member placed on the arena's south edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Attacks;
using CombatCore.Intents;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using RelationshipEngine.Social;
using Galtarex.Contracts;
using Galtarex.Match.Social;

namespace Galtarex.Match.Pilots;

/// <summary>
/// Couples the bot brains to the match. It reads one snapshot, asks each
/// seat for a decision, and issues that seat's intents as match commands.
/// </summary>
public sealed class MatchPilotBinding
{
    private readonly MatchSimulation _simulation;
    private readonly SimMatchWorld _world;
    private readonly MatchOrchestrator _match;
    private readonly RelationshipWorker? _hints;
    private readonly float _rallyX;
    private readonly float _rallyZ;
    /// <summary>
    /// Seat order sets decision order and focus-hint priority. RegisterSeat appends without
    /// checking order or duplicates; AdoptSeat keeps ascending ids.
    /// </summary>
    private readonly List<PilotSeatState> _seats = new();
    /// <summary>
    /// These are cleared and refilled rather than reallocated. Every PilotView built in a tick
    /// holds these same instances.
    /// </summary>
    private readonly List<PilotUnit> _enemyScratch = new();
    private readonly List<PilotUnit> _allyScratch = new();
    /// <summary>
    /// Difficulty is kept beside the brain so the cadence check can read it without going through
    /// the brain.
    /// </summary>
    private sealed record PilotSeatState(int SeatId, BotPilotBrain Brain, PilotDifficulty Difficulty);

    /// <summary>Raised with the intent actually issued, after navigation has
    /// had its say.</summary>
    public event Action<int, PilotView, PilotIntent>? IntentDecided;

    public MatchPilotBinding(
        MatchSimulation simulation,
        SimMatchWorld world,
        MatchOrchestrator match,
        RelationshipWorker? hints)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _match = match ?? throw new ArgumentNullException(nameof(match));
        // Hints may be null; PickFocusTarget then uses only the lowest-health rule.
        _hints = hints;

        (_rallyX, _rallyZ) = SpawnPointResolver.ResolveMember(
            new PlacementRef(PlacementKind.Edge, "south", 0f, 0f),
            world.Arena,
            memberIndex: 0,
            memberCount: 1,
            groupAnchor: null);
    }

    public int SeatCount => _seats.Count;
    public int CommandsIssued { get; private set; }

    /// <summary>
    /// Appends at the end, so seats stay in registration order.
    /// </summary>
    public void RegisterSeat(int seatId, PilotKit kit, PilotDifficulty difficulty)
    {
        _seats.Add(new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty));
    }

    /// <summary>
    /// Adds a seat while the match is running, keeping the seats in
    /// ascending id order. Returns false if the seat is already bound.
    /// </summary>
    public bool AdoptSeat(int seatId, PilotKit kit, PilotDifficulty difficulty)
    {
        // Seats stay in ascending order: insert behind every seat with a
        // lower id.
        var index = 0;
        // Example: with seats 2, 5 and 9, adopting 7 counts 2 and 5, so index is 2 and 7 goes in
        // before 9. A duplicate found anywhere in the loop returns false before anything is
        // inserted.
        foreach (var seat in _seats)
        {
            if (seat.SeatId == seatId)
            {
                return false;
            }

            if (seat.SeatId < seatId)
            {
                index++;
            }
        }

        _seats.Insert(index, new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty));
        return true;
    }

    public void OnTickCompleted(int tick)
    {
        // Nothing happens until at least one seat exists and the simulation has produced a
        // snapshot.
        if (_seats.Count == 0 || _simulation.LastSnapshot is null)
        {
            return;
        }

        // Build the shared enemy list only if some seat is due this tick.
        var anyDue = false;
        foreach (var seat in _seats)
        {
            // A seat with cadence 5 decides on ticks 0, 5, 10 and so on; different cadences let
            // seats decide on different ticks.
            if (tick % seat.Difficulty.DecisionCadenceTicks == 0)
            {
                anyDue = true;
                break;
            }
        }

        if (!anyDue)
        {
            return;
        }

        var snapshot = _simulation.LastSnapshot;
        // Built after the due check so idle ticks skip the snapshot scan.
        BuildEnemies(snapshot);

        var breather = _match.Phases.Phase == MatchPhase.Breather;

        // One focus target for the whole squad this tick.
        var focusTarget = _enemyScratch.Count > 0 ? PickFocusTarget(tick) : 0;

        foreach (var seat in _seats)
        {
            if (tick % seat.Difficulty.DecisionCadenceTicks != 0)
            {
                continue;
            }

            // A dead or missing seat is skipped without calling its brain. When it resumes, the
            // brain measures elapsed time from its last call, so its energy model catches up in
            // one step.
            if (!TryFindSelf(snapshot, seat.SeatId, out var self, out var rangedStance, out var isAttacking))
            {
                continue;
            }

            // Must run per seat, since the list leaves out the current seat.
            BuildAllies(snapshot, seat.SeatId);

            var view = new PilotView
            {
                Tick = tick,
                Self = self,
                RangedStance = rangedStance,
                IsAttacking = isAttacking,
                Enemies = _enemyScratch,

                // Enemies this seat has no clear firing lane to.
                OccludedEnemies = _enemyScratch
                    .Where(enemy => !_simulation.PilotHasFiringLane(
                        _world.Arena.ArenaIndex,
                        self,
                        enemy))
                    .Select(enemy => enemy.Id)
                    .ToHashSet(),
                Allies = _allyScratch,
                FocusTargetId = focusTarget,
                RallyX = _rallyX,
                RallyZ = _rallyZ,
                Breather = breather,
                ArenaCenterX = _world.Arena.CenterX,
                ArenaCenterZ = _world.Arena.CenterZ,
                ArenaHalfExtentX = _world.Arena.HalfExtentX,
                ArenaHalfExtentZ = _world.Arena.HalfExtentZ,
            };

            // The brain updates its own energy and cooldown model here, even if navigation later
            // changes the intent.
            var brainIntent = seat.Brain.Decide(view);

            // Navigation gets the last word on the intent.
            var intent = _simulation.NavigatePilot(_world.Arena.ArenaIndex, self, brainIntent);

            // Listeners receive the navigated intent, which is the one Issue sends.
            IntentDecided?.Invoke(seat.SeatId, view, intent);
            Issue(seat.SeatId, intent);
        }
    }

    private void Issue(int seatId, PilotIntent intent)
    {
        // A move is sent on every decision, including a zero vector, so each decided seat adds one
        // or two to CommandsIssued.
        _world.IssueChallengerMove(seatId, intent.MoveX, intent.MoveZ, intent.Run, false);
        CommandsIssued++;

        // A skill cast takes precedence over a basic attack.
        if (intent.CastSlot >= 0)
        {
            // A negative CastSlot means no cast. At most one of cast and attack is sent per
            // decision.
            _world.IssueCastSkill(seatId, intent.CastSlot, intent.CastX, intent.CastZ);
            CommandsIssued++;
        }
        else if (intent.Attack)
        {
            _world.IssueChallengerAttack(seatId, intent.AttackX, intent.AttackZ);
            CommandsIssued++;
        }
    }

    /// <summary>
    /// Picks the enemy the squad is expected to kill next. A relationship
    /// hint that says to attack an enemy always wins; otherwise we fall back
    /// to a deterministic lowest-health pick.
    /// </summary>
    private int PickFocusTarget(int tick)
    {
        // The first seat, in list order, with an attack hint above 0.55 for any enemy decides the
        // target. Enemy order within a seat breaks ties.
        if (_hints is not null)
        {
            foreach (var seat in _seats)
            {
                foreach (var enemy in _enemyScratch)
                {
                    if (_hints.TryGetHint(seat.SeatId, enemy.Id, out var hint)
                        && hint.ShouldAttack(threshold: 0.55f))
                    {
                        return enemy.Id;
                    }
                }
            }
        }

        // Raw Health, not the health fraction, is compared. Example: (id 4, 30 hp) and (id 2, 30
        // hp) give id 2, the lower id on a tie.
        var weakestId = 0;
        var weakestHealth = float.MaxValue;
        foreach (var enemy in _enemyScratch)
        {
            if (enemy.Health < weakestHealth || (enemy.Health == weakestHealth && enemy.Id < weakestId))
            {
                weakestId = enemy.Id;
                weakestHealth = enemy.Health;
            }
        }

        return weakestId;
    }

    private void BuildEnemies(WorldStateSnapshot snapshot)
    {
        _enemyScratch.Clear();
        foreach (var agent in snapshot.Agents)
        {
            // Only living agents on team 1 count as enemies; team 0 agents are treated as allies
            // in BuildAllies.
            if (!agent.IsAlive || agent.TeamId != 1)
            {
                continue;
            }

            // Targeting is geometric: any enemy in or near this arena counts.
            if (!_world.Arena.Contains(agent.X, agent.Z, 6f))
            {
                continue;
            }

            _enemyScratch.Add(new PilotUnit(agent.EntityId, agent.X, agent.Z, agent.Health, agent.MaxHealth));
        }
    }

    private void BuildAllies(WorldStateSnapshot snapshot, int selfId)
    {
        _allyScratch.Clear();

        // Players carry their ground position in X and Y, while agents use X and Z. Both are
        // stored as PilotUnit X and Z.
        foreach (var player in snapshot.Players)
        {
            if (player.PlayerId == selfId || !player.IsAlive)
            {
                continue;
            }

            if (!_world.Arena.Contains(player.X, player.Y, 6f))
            {
                continue;
            }

            _allyScratch.Add(new PilotUnit(player.PlayerId, player.X, player.Y, player.Health, player.MaxHealth));
        }

        foreach (var agent in snapshot.Agents)
        {
            // The seat id is also compared against agent entity ids, so an agent sharing that id
            // is left out.
            if (agent.EntityId == selfId || !agent.IsAlive || agent.TeamId != 0)
            {
                continue;
            }

            if (!_world.Arena.Contains(agent.X, agent.Z, 6f))
            {
                continue;
            }

            _allyScratch.Add(new PilotUnit(agent.EntityId, agent.X, agent.Z, agent.Health, agent.MaxHealth));
        }
    }

    private bool TryFindSelf(
        WorldStateSnapshot snapshot,
        int seatId,
        out PilotUnit self,
        out bool rangedStance,
        out bool isAttacking)
    {
        rangedStance = false;
        isAttacking = false;

        foreach (var player in snapshot.Players)
        {
            if (player.PlayerId != seatId || !player.IsAlive)
            {
                continue;
            }

            // The unit's Id is the seat id, and its ground plane is read from X and Y, as in
            // BuildAllies.
            self = new PilotUnit(seatId, player.X, player.Y, player.Health, player.MaxHealth);
            rangedStance = player.WeaponStance == WeaponStance.Ranged;
            isAttacking = player.CurrentAttackPhase != Phase.None;
            return true;
        }

        // Callers skip the seat on false, so this default is never handed to a brain.
        self = default;
        return false;
    }
}
