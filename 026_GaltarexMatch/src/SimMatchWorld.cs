using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using BrileTec.Shared.GameData;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// <see cref="IMatchWorld"/> backed by one shared <see cref="MatchSimulation"/>. Each instance
/// covers one arena of that simulation.
/// </summary>
public sealed class SimMatchWorld : IMatchWorld
{
    /// <summary>
    /// Events from this shared simulation are subscribed in the constructor and must be released
    /// through Detach, or a discarded world keeps tallying damage and deaths.
    /// </summary>
    private readonly MatchSimulation _simulation;
    /// <summary>
    /// Reference identity, not contents, decides whether the cached master ids are current; a new
    /// snapshot instance always forces a rebuild.
    /// </summary>
    private WorldStateSnapshot? _masterUnitsFrom;   // which snapshot _masterUnitIds was built from

    public SimMatchWorld(MatchSimulation simulation, int arenaIndex)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        // The arena index is taken back from the geometry, so ArenaIndex reflects what the
        // simulation resolved rather than the argument.
        Arena = simulation.GetArenaGeometry(arenaIndex);
        ArenaIndex = Arena.ArenaIndex;

        // Every arena sharing the simulation gets every event, so handlers filter by seat list or
        // master-unit membership rather than by arena.
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
    }

    public int ArenaIndex { get; }
    public ArenaGeometry Arena { get; }
    public int TickRate => 50;
    public int CurrentTick => _simulation.CurrentTick;

    private readonly List<ChallengerSeat> _seats = new();
    public IReadOnlyList<ChallengerSeat> Seats => _seats;

    private readonly Dictionary<int, float> _damageBySource = new();
    private readonly Dictionary<int, int> _deathsBySeat = new();
    private readonly HashSet<int> _botSeatIds = new();
    // Challengers who walked out through the portal.
    private readonly HashSet<int> _departedSeats = new();
    // Seat id -> tick the matching match-server pilot attached; set through MarkSeatPiloted.
    private readonly Dictionary<int, int> _pilotedFromTick = new();

    /// <summary>
    /// Seat a human challenger as a controllable character. (playerId is also the seat id.)
    /// </summary>
    public void SeatPlayer(int playerId, string displayName, string? talnodorUserId = null, string identityKind = "")
    {
        // The seat ordinal is the count before the add, so seating order decides each human's
        // slot; the simulation call comes first so a throw leaves no orphan seat.
        _simulation.SeatPlayerInArena(playerId, displayName, ArenaIndex, _seats.Count);
        _seats.Add(new ChallengerSeat(playerId, displayName, IsBot: false, talnodorUserId, identityKind));
    }

    /// <summary>
    /// Seat a connected client as a journey-arena pilot: a player avatar the
    /// pilot's commands steer, recorded as a bot seat.
    /// </summary>
    public void SeatPilot(int playerId, string displayName)
    {
        // Pilots take the same avatar path as humans but are reported as bots and carry no user
        // id.
        _simulation.SeatPlayerInArena(playerId, displayName, ArenaIndex, _seats.Count);
        _seats.Add(new ChallengerSeat(playerId, displayName, IsBot: true, TalnodorUserId: null));
    }

    /// <summary>
    /// Seat a bot challenger by spawning a challenger-team creature in the south region
    /// formation, pulled into acquisition range.
    /// </summary>
    public void SeatBot(int creatureTemplateId, int seatOrdinal, int tick)
    {
        var (x, z) = SpawnPointResolver.ResolveMember(
            new PlacementRef(PlacementKind.Region, "south"), Arena, seatOrdinal, count: 4);
        // Bot spawns are pulled toward the center before clamping in SpawnCreature, so the clamp
        // only catches bodies near the edge.
        var pulled = PullIntoAcquisitionRange(x, z);
        // Team 0 is the challenger side; the bot is not added to Seats here, AdoptBotSeats picks
        // it up once it shows in a snapshot.
        SpawnCreature(creatureTemplateId, pulled.x, pulled.z, teamId: 0, tick);
    }

    /// <summary>
    /// Radial distance budget from the arena center for a bot's spawn, before the anchor's
    /// distance from the center is deducted.
    /// </summary>
    private const float LegacyBotAcquisitionBudget = 90f;

    /// <summary>
    /// Shrink a designated position's radial distance from the arena center to the acquisition
    /// budget, keeping its bearing — nearer positions are untouched.
    /// </summary>
    private (float x, float z) PullIntoAcquisitionRange(float x, float z)
    {
        var dx = x - Arena.CenterX;
        var dz = z - Arena.CenterZ;
        var radial = MathF.Sqrt(dx * dx + dz * dz);
        // A point exactly at the center has no bearing to scale along and is returned as is.
        if (radial <= 0f) return (x, z);

        // The budget is reduced by the north region anchor's distance from the arena center.
        var anchor = SpawnPointResolver.ResolveAnchor(new PlacementRef(PlacementKind.Region, "north"), Arena);
        var anchorDx = anchor.X - Arena.CenterX;
        var anchorDz = anchor.Z - Arena.CenterZ;
        var reach = MathF.Sqrt(anchorDx * anchorDx + anchorDz * anchorDz);
        // Example: with a north anchor 60 from center the budget is 90 - 60 = 30; a south spawn at
        // radius 60 is scaled by 0.5 to radius 30. An anchor at 90 or beyond gives a zero budget
        // and collapses every spawn onto the center.
        var budget = Math.Max(0f, LegacyBotAcquisitionBudget - reach);
        if (radial <= budget) return (x, z);

        var scale = budget / radial;
        return Arena.Clamp(
            Arena.CenterX + dx * scale,
            Arena.CenterZ + dz * scale);
    }

    public void MarkSeatDeparted(int seatId) => _departedSeats.Add(seatId);
    public bool HasDeparted(int seatId) => _departedSeats.Contains(seatId);

    /// <inheritdoc />
    public void MarkSeatPiloted(int seatId, int tick) => _pilotedFromTick[seatId] = tick;

    /// <inheritdoc />
    public int PilotedFromTick(int seatId) => _pilotedFromTick.TryGetValue(seatId, out var tick) ? tick : -1;

    /// <summary>
    /// A piloted seat counts as present even after departing, since a pilot keeps steering its
    /// body.
    /// </summary>
    private bool IsAbsent(int seatId) => _departedSeats.Contains(seatId) && !_pilotedFromTick.ContainsKey(seatId);

    /// <summary>
    /// Adds a bot seat for every live challenger-team agent in this arena that is not seated
    /// yet, so results and counts track the authoritative bodies.
    /// </summary>
    public void AdoptBotSeats()
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot == null) return;
        foreach (var a in snapshot.Agents)
        {
            if (a.TeamId != 0 || !a.IsAlive) continue;          // challenger-side bodies only; an already-dead transient is no live seat
            if (!Arena.Contains(a.X, a.Z)) continue;            // an in-flight cross-arena carry is not this arena's body
            // HashSet.Add returning false keeps an agent from being seated twice across repeated
            // calls.
            if (_botSeatIds.Add(a.EntityId))
                _seats.Add(new ChallengerSeat(a.EntityId, a.DisplayName ?? "Bot", IsBot: true, TalnodorUserId: null));
        }
    }

    private CharacterCommands Commands =>
        _commands ??= new CharacterCommands(
            currentTick: () => _simulation.CurrentTick,
            nextCommandId: _simulation.NextCommandId,
            enqueue: _simulation.Enqueue);
    private CharacterCommands? _commands;

    /// <summary>
    /// Commands stamped with a past or current tick are pushed to the next tick the simulation can
    /// still apply.
    /// </summary>
    private int NextApplicableTick(int tick) => CommandSchedule.NextTick(_simulation.CurrentTick, tick);

    // ---- challenger play ------------------------------------------------

    public void IssueChallengerMove(int seatId, float moveX, float moveZ, bool run, bool jump)
        => Commands.Move(seatId, moveX, moveZ, run, jump);

    public void IssueSelectClass(int seatId, string classId)
    {
        // Blank class ids are dropped before a command id is consumed.
        if (string.IsNullOrWhiteSpace(classId)) return;   // nothing to change to yet; not an applied command
        _simulation.Enqueue(new SelectClassInputCommand(
            NextApplicableTick(_simulation.CurrentTick), seatId, classId, _simulation.NextCommandId()));
    }

    public void IssueCastSkill(int seatId, int hotbarSlot, float targetX, float targetZ)
        => Commands.Cast(seatId, hotbarSlot, targetX, targetZ);

    public void IssueChallengerAttack(int seatId, float directionX, float directionZ)
        => Commands.Attack(seatId, directionX, directionZ);

    // ---- master world counting / spawning -------------------------------

    public void SpawnCreature(int creatureTemplateId, float x, float z, int teamId, int tick)
    {
        var (cx, cz) = Arena.Clamp(x, z);   // spawn points are pre-shrunk, so does not move them
        _simulation.Enqueue(new SpawnCreatureCommand(
            NextApplicableTick(tick), ArenaIndex, creatureTemplateId, teamId, cx, cz, 0,
            _simulation.NextCommandId()));
    }

    public int CountLiveMasterUnits()
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot == null) return 0;
        int count = 0;
        foreach (var a in snapshot.Agents)
            if (a.IsAlive && a.TeamId == 1 && Arena.Contains(a.X, a.Z))
                count++;
        return count;
    }

    public int CountLiveChallengers()
    {
        var snapshot = _simulation.LastSnapshot;
        // Before any snapshot, every seat is assumed alive, including bots and departed seats.
        if (snapshot == null) return _seats.Count;   // pre-start: everyone seated is alive
        int count = 0;
        foreach (var p in snapshot.Players)
            if (p.IsAlive && !IsAbsent(p.PlayerId) && Arena.Contains(p.X, p.Y)) count++;
        foreach (var a in snapshot.Agents)
            if (a.IsAlive && a.TeamId == 0 && Arena.Contains(a.X, a.Z)) count++;          // an in-flight carry is not in *this* arena
        return count;
    }

    /// <inheritdoc />
    public IReadOnlyList<int> LiveChallengerSeatIds()
    {
        var snapshot = _simulation.LastSnapshot;
        var ids = new List<int>();
        // Agents are not listed here, so bot bodies never appear in these ids.
        if (snapshot == null) return ids;
        foreach (var p in snapshot.Players)
            if (p.IsAlive && !IsAbsent(p.PlayerId) && Arena.Contains(p.X, p.Y)) ids.Add(p.PlayerId);  // challenger-team bodies
        ids.Sort();                                 // ascending seat id, deterministic without trimming
        return ids;
    }

    public int CountChallengersWithin(float x, float z, float radiusMeters)
    {
        int count = 0;
        // Unlike the counts above, radius checks do not test arena containment or departure, so an
        // overlapping radius can reach bodies of another arena.
        ForEachChallengerWithin(x, z, radiusMeters, _ => count++);
        return count;
    }

    public int DamageChallengersWithin(float x, float z, float radiusMeters, float damage)
    {
        int hits = 0;
        ForEachChallengerWithin(x, z, radiusMeters, entityId =>
        {
            // Damage is queued rather than applied, so hits return before any body has taken it.
            _simulation.QueueEnvironmentalDamage(entityId, damage);
            hits++;
        });
        return hits;
    }

    public bool IsBossAlive(int creatureTemplateId)
    {
        var snapshot = _simulation.LastSnapshot;
        // Template 0 is treated as no boss and always reports false.
        if (snapshot == null || creatureTemplateId == 0) return false;
        foreach (var a in snapshot.Agents)
            if (a.IsAlive && a.TeamId == 1
                && a.CreatureTemplateId == creatureTemplateId && Arena.Contains(a.X, a.Z))
                return true;
        return false;
    }

    public void SetAgentControl(int agentEntityId, string ownerSessionId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int expiresAtTick, int tick)
    {
        _simulation.Enqueue(new AgentControlCommand(
            NextApplicableTick(tick),
            agentEntityId,
            new AgentControlOverride(ownerSessionId, mode, destX, destZ, targetEntityId, expiresAtTick),
            _simulation.NextCommandId()));
    }

    public void ShowBanner(string message)
    {
        // Headless: no banner to show.
    }

    public int GetUnitCost(int creatureTemplateId)
    {
        // An unknown template costs 1, the same floor UnitCostModel applies.
        if (!_simulation.TryGetCreature(creatureTemplateId, out var definition) || definition == null)
            return 1;
        return UnitCostModel.Evaluate(definition.MaxHealth, definition.AttackDamage, definition.MoveSpeed);
    }

    public IReadOnlyList<ChallengerResult> BuildChallengerResults()
    {
        var snapshot = _simulation.LastSnapshot;
        var results = new List<ChallengerResult>(_seats.Count);
        foreach (var seat in _seats)
        {
            bool alive = false;
            // Departed challengers are not reported alive.
            if (snapshot != null && !_departedSeats.Contains(seat.Id))
            {
                foreach (var p in snapshot.Players)
                    if (p.PlayerId == seat.Id) { alive = p.IsAlive; break; }
                // Bot seats have no player entry, so their liveness falls through to the agent
                // with the same entity id.
                if (!alive)
                {
                    foreach (var a in snapshot.Agents)
                        if (a.EntityId == seat.Id) { alive = a.IsAlive; break; }
                }
            }

            results.Add(new ChallengerResult(
                seat.Id, seat.DisplayName, seat.IsBot, alive,
                _damageBySource.GetValueOrDefault(seat.Id), _deathsBySeat.GetValueOrDefault(seat.Id),
                seat.TalnodorUserId, seat.IdentityKind, PilotedFromTick(seat.Id)));
        }
        return results;
    }

    public void Detach()
    {
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
    }

    /// <summary>Visit every live challenger (human body or agent) within a radius of a point.</summary>
    private void ForEachChallengerWithin(float x, float z, float radiusMeters, Action<int> visit)
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot == null) return;
        float radiusSq = radiusMeters * radiusMeters;
        foreach (var p in snapshot.Players)
            if (p.IsAlive && WithinSq(p.X, p.Y, x, z, radiusSq)) visit(p.PlayerId);
        foreach (var a in snapshot.Agents)
            if (a.IsAlive && a.TeamId == 0 && WithinSq(a.X, a.Z, x, z, radiusSq)) visit(a.EntityId);
    }

    private static bool WithinSq(float ax, float az, float bx, float bz, float radiusSq)
    {
        float dx = ax - bx, dz = az - bz;
        return dx * dx + dz * dz <= radiusSq;
    }

    // ---- integration: feed combat outcome events back into scoring -------

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        // Source 0 carries no attribution and is not tallied.
        if (sourceId == 0) return;
        // Only damage dealt to the master's units counts toward scoring.
        if (!IsMasterUnit(targetId)) return;
        _damageBySource[sourceId] = _damageBySource.GetValueOrDefault(sourceId) + amount;
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        // Only seated entities accumulate deaths; creature deaths and unadopted bots are ignored.
        foreach (var seat in _seats)
            if (seat.Id == deadEntityId)
            {
                _deathsBySeat[deadEntityId] = _deathsBySeat.GetValueOrDefault(deadEntityId) + 1;
                return;
            }
    }

    /// <summary>
    /// True when the entity is a team-1 agent in the latest snapshot.
    /// </summary>
    public bool IsMasterUnit(int entityId)
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot == null) return false;
        if (!ReferenceEquals(snapshot, _masterUnitsFrom))
        {
            _masterUnitIds.Clear();
            foreach (var a in snapshot.Agents)
                if (a.TeamId == 1)
                    _masterUnitIds.Add(a.EntityId);
            _masterUnitsFrom = snapshot;
        }
        return _masterUnitIds.Contains(entityId);
    }

    // Master-team agent ids, rebuilt whenever the snapshot instance changes.
    private readonly HashSet<int> _masterUnitIds = new();
}
