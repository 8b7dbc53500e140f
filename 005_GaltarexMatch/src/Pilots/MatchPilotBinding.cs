using Talnodor.TopDown.Aldeto.Pilots;
using BrileTec.Social;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Match.Pilots;

/// <summary>
/// Puts a pilot brain in the seat of each selected unit and drives it once per world tick
/// from that world's own snapshot.
///
/// Skills travel the SkillCast lane, so a cast pilot aims the skill exactly like a human;
/// the basic strike still travels the attack lane.
/// </summary>
public sealed class MatchPilotBinding
{
    private readonly MatchSimulation _simulation;
    private readonly SimMatchWorld _world;
    private readonly MatchOrchestrator _match;
    private readonly List<PilotSeatState> _seats = new();
    private readonly List<PilotUnit> _enemyScratch = new();
    private readonly List<PilotUnit> _allyScratch = new();
    private readonly RelationshipWorker? _hints;
    /// <summary>
    /// Fixed for the binding's lifetime. The constructor resolves it once, as member 0 of 1 in a
    /// south-direction placement on this world's arena.
    /// </summary>
    private readonly float _rallyX;
    private readonly float _rallyZ;

    public MatchPilotBinding(
        MatchSimulation simulation,
        SimMatchWorld world,
        MatchOrchestrator match,
        RelationshipWorker? hints)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _match = match ?? throw new ArgumentNullException(nameof(match));
        _hints = hints;
        (_rallyX, _rallyZ) = SpawnPointResolver.ResolveMember(
            new(PlacementKind.Direction, "south"), world.Arena, 0, 1);
    }

    public int SeatCount => _seats.Count;

    /// <summary>Pilot intents issued so far (attack, cast or move dispatches through
    /// the same command lane the host's master pilot writes).</summary>
    public int CommandsIssued { get; private set; }

    private sealed record PilotSeatState(int SeatId, BotPilotBrain Brain, PilotDifficulty Difficulty);

    /// <summary>Fired once per seat per decision cadence with the view the brain was given and
    /// the intent it decided, before the intent reaches the world.</summary>
    public event Action<int, PilotView, PilotIntent>? IntentDecided;

    /// <summary>
    /// Appends with no duplicate check and no sorting, so seat order follows call order. That order
    /// decides whose grudge wins the focus pick and which seat issues first.
    /// </summary>
    public void RegisterSeat(int seatId, PilotKit kit, PilotDifficulty difficulty)
        => _seats.Add(new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty));

    /// <summary>
    /// Adopts an existing world seat as a pilot-driven seat, keeping the seats ordered by id.
    /// </summary>
    /// <returns>false when the seat id was already registered.</returns>
    public bool AdoptSeat(int seatId, PilotKit kit, PilotDifficulty difficulty)
    {
        // Counts the seats with a smaller id, so the insert keeps ascending order when the list is
        // already sorted. For example, adopting 7 into seats 2, 5, 9 gives insertAt 2 and the
        // order 2, 5, 7, 9.
        var insertAt = 0;
        foreach (var existing in _seats)
        {
            // A duplicate returns before any insert and leaves the list untouched.
            if (existing.SeatId == seatId) return false;
            if (existing.SeatId < seatId) insertAt++;
        }

        _seats.Insert(insertAt, new PilotSeatState(seatId, new BotPilotBrain(kit, difficulty), difficulty));
        return true;
    }

    /// <summary>The tick driver entry — called once per completed world tick.</summary>
    public void OnTickCompleted(int tick)
    {
        // Nothing runs until at least one seat exists and the simulation has produced a snapshot.
        if (_seats.Count == 0 || _simulation.LastSnapshot is null)
            return;

        // Skips the enemy scan on ticks where no seat is due. DecisionCadenceTicks must be nonzero
        // or the modulo throws. A cadence of 3 makes a seat due on ticks 0, 3, 6 and so on.
        var hasCadenceSeat = false;
        foreach (var state in _seats)
        {
            if (tick % state.Difficulty.DecisionCadenceTicks == 0)
            {
                hasCadenceSeat = true;
                break;
            }
        }
        if (!hasCadenceSeat) return;

        var snapshot = _simulation.LastSnapshot;
        BuildEnemies(snapshot);
        // Read once, so every seat deciding this tick sees the same phase.
        var breather = _match.Phases.Phase == MatchPhase.Breather;

        // Everyone shares one focus target for this decision cadence: a learned grudge
        // that names a live foe, falling back to the weakest foe (lowest health;
        // smallest id breaks a tie) so the whole squad attacks the same enemy together.
        var focusTargetId = _enemyScratch.Count > 0 ? PickFocusTarget(tick) : 0;

        foreach (var state in _seats)
        {
            if (tick % state.Difficulty.DecisionCadenceTicks != 0) continue;
            // A seat that is missing from the player list or dead gets no view and no command this
            // tick.
            if (!TryFindSelf(snapshot, state.SeatId, out var self, out var rangedStance, out var isAttacking))
                continue;

            BuildAllies(snapshot, state.SeatId);

            // Occluded enemies are worked out per seat because the firing lane depends on that
            // seat's own position.
            var view = new PilotView
            {
                Tick = tick,
                Self = self,
                RangedStance = rangedStance,
                IsAttacking = isAttacking,
                Enemies = _enemyScratch,
                OccludedEnemies = _enemyScratch
                    .Where(enemy => !_simulation.PilotHasFiringLane(_world.Arena.ArenaIndex, self, enemy))
                    .Select(enemy => enemy.Id)
                    .ToHashSet(),
                Allies = _allyScratch,
                FocusTargetId = focusTargetId,
                RallyX = _rallyX,
                RallyZ = _rallyZ,
                Breather = breather,
                ArenaCenterX = _world.Arena.CenterX,
                ArenaCenterZ = _world.Arena.CenterZ,
                ArenaHalfExtentX = _world.Arena.HalfExtentX,
                ArenaHalfExtentZ = _world.Arena.HalfExtentZ,
            };
            // Runs after every field is set, so the simulation's seat state can override anything
            // filled in above.
            view = _simulation.ReadPilotState(state.SeatId, view);
            var intent = state.Brain.Decide(view);
            // Navigation reshapes the brain's intent before the event fires, so listeners see the
            // intent that is actually issued.
            intent = _simulation.NavigatePilot(_world.Arena.ArenaIndex, self, intent);
            // The view's Enemies and Allies are the shared scratch lists. Once the next seat is
            // processed, a view kept from this event shows that seat's allies.
            IntentDecided?.Invoke(state.SeatId, view, intent);
            Issue(state.SeatId, in intent);
        }
    }

    private void Issue(int seatId, in PilotIntent intent)
    {
        // Movement is always issued, so each decision adds 1 or 2 to CommandsIssued.
        _world.IssueChallengerMove(seatId, intent.MoveX, intent.MoveZ, intent.Run, intent.Jump);
        CommandsIssued++;

        // A cast takes precedence. When CastSlot is 0 or more, the attack flag is ignored for this
        // decision.
        if (intent.CastSlot >= 0)
        {
            // Skills travel the SkillCast lane.
            _world.IssueCastSkill(seatId, intent.CastSlot, intent.CastX, intent.CastZ);
            CommandsIssued++;
            return;
        }

        if (intent.Attack)
        {
            _world.IssueChallengerAttack(seatId, intent.AttackX, intent.AttackZ);
            CommandsIssued++;
        }
    }

    /// <summary>
    /// Focus-fire decision: the first seat whose cached relational grudge names one of
    /// the live enemies wins, else the weakest live enemy (lowest health, smallest id
    /// on a tie).
    /// </summary>
    private int PickFocusTarget(int tick)
    {
        if (_hints is not null)
        {
            // Scans every seat, including seats not due this tick. A grudge that names no live foe
            // in reach is ignored.
            foreach (var seatState in _seats)
            {
                foreach (var enemy in _enemyScratch)
                {
                    if (_hints.TryGetSocialFact(seatState.SeatId, "social.topGrudge", out var grudge) && (int)grudge == enemy.Id)
                        return enemy.Id;
                }
            }
        }

        // Stays 0 for an empty list. OnTickCompleted never calls this then and passes 0 itself.
        var pick = 0;
        var bestHealth = float.MaxValue;
        foreach (var enemy in _enemyScratch)
        {
            // Starting from float.MaxValue means the first enemy is taken. On equal health the
            // smaller id wins: health 40 on id 7, then on id 3, picks 3.
            if (enemy.Health < bestHealth || (enemy.Health == bestHealth && enemy.Id < pick))
            {
                pick = enemy.Id;
                bestHealth = enemy.Health;
            }
        }

        return pick;
    }

    /// <summary>
    /// Every live master-team unit within reach of this arena.
    /// </summary>
    private void BuildEnemies(BrileTec.Simulation.Snapshot.WorldStateSnapshot snapshot)
    {
        _enemyScratch.Clear();
        foreach (var agent in snapshot.Agents)
        {
            if (!agent.IsAlive || agent.TeamId != MatchTeams.Master) continue;
            // Allies use the same 6f margin, so both lists cover the same area around the arena.
            if (!_world.Arena.Contains(agent.X, agent.Z, 6f)) continue;

            _enemyScratch.Add(new PilotUnit(agent.EntityId, agent.X, agent.Z, agent.Health, agent.MaxHealth));
        }
    }

    private void BuildAllies(BrileTec.Simulation.Snapshot.WorldStateSnapshot snapshot, int selfId)
    {
        _allyScratch.Clear();

        foreach (var player in snapshot.Players)
        {
            // Players get no team filter. The one selfId excludes this seat from both the players
            // and the agents.
            if (player.PlayerId == selfId || !player.IsAlive) continue;
            // Player records store ground position as X and Y. Y fills the unit's Z slot, as in
            // TryFindSelf.
            if (!_world.Arena.Contains(player.X, player.Y, 6f)) continue;
            _allyScratch.Add(new PilotUnit(player.PlayerId, player.X, player.Y, player.Health, player.MaxHealth));
        }

        foreach (var agent in snapshot.Agents)
        {
            if (agent.EntityId == selfId || !agent.IsAlive || agent.TeamId != MatchTeams.Challengers) continue;
            if (!_world.Arena.Contains(agent.X, agent.Z, 6f)) continue;
            _allyScratch.Add(new PilotUnit(agent.EntityId, agent.X, agent.Z, agent.Health, agent.MaxHealth));
        }
    }

    private bool TryFindSelf(
        BrileTec.Simulation.Snapshot.WorldStateSnapshot snapshot,
        int seatId,
        out PilotUnit self,
        out bool rangedStance,
        out bool isAttacking)
    {
        rangedStance = false;
        isAttacking = false;

        foreach (var player in snapshot.Players)
        {
            if (player.PlayerId != seatId || !player.IsAlive) continue;

            self = new PilotUnit(seatId, player.X, player.Y, player.Health, player.MaxHealth);
            rangedStance = player.WeaponStance == CombatCore.Attacks.WeaponStance.Ranged;
            // Any nonzero attack phase counts as mid-attack.
            isAttacking = player.CurrentAttackPhase != 0;
            return true;
        }

        self = default;
        return false;
    }
}
