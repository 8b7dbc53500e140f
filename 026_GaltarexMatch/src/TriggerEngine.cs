using GaltarexScenario = Galtarex.Contracts.ScenarioDefinition;
using GaltarexScenarioAction = Galtarex.Contracts.ScenarioAction;
using GaltarexScenarioSpawn = Galtarex.Contracts.ScenarioSpawn;
using GaltarexScenarioTrap = Galtarex.Contracts.ScenarioTrap;
using GaltarexScenarioTrapAction = Galtarex.Contracts.ScenarioTrapAction;
using GaltarexScenarioTrigger = Galtarex.Contracts.ScenarioTrigger;
using GaltarexScenarioUnit = Galtarex.Contracts.ScenarioUnit;
using GaltarexPlacementRef = Galtarex.Contracts.PlacementRef;
using GaltarexPlacementKind = Galtarex.Contracts.PlacementKind;
using GaltarexTriggerEventKind = Galtarex.Contracts.TriggerEventKind;
using GaltarexTriggerEventRef = Galtarex.Contracts.TriggerEventRef;

namespace Galtarex.Match;

/// <summary>
/// Interprets the scenario's trigger table and runs creator placements.
///
/// The two are deliberately one class: an authored trigger and a creator
/// drop both end up calling <see cref="IMatchWorld.SpawnCreature"/>, and
/// neither can name a team. Spawns are team 1 (the master side) by
/// construction; there is no caller-controlled team parameter here.
///
/// The live budget is <b>spent</b> as creator spawns land, so it both reads
/// as money and actually gates: a creator cannot fire forever. Authored
/// triggers are not charged.
/// </summary>
public sealed class TriggerEngine
{
    private readonly GaltarexScenario _scenario;
    private readonly IMatchWorld _world;
    private readonly TrapRunner _traps;

    /// <summary>
    /// The spawn palette, lazily resolved from the scenario's own list.
    /// An empty declared pool resolves to the full roster
    /// (<see cref="ResolveSpawnPalette"/>).
    /// </summary>
    private IReadOnlyList<GaltarexScenarioUnit>? _spawnPalette;

    /// <summary>The hazard half of the palette; see
    /// <see cref="TrapPalette"/>.</summary>
    private IReadOnlyList<GaltarexScenarioTrap>? _trapPalette;

    public TriggerEngine(GaltarexScenario scenario, IMatchWorld world, TrapRunner traps)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _traps = traps ?? throw new ArgumentNullException(nameof(traps));
    }

    /// <summary>A banner line an action just showed.</summary>
    public event Action<string>? Banner;

    /// <summary>A spawn or trap just cost this much of <see cref="LiveBudget"/>.</summary>
    public event Action<int, int>? LiveBudgetSpent;

    /// <summary>
    /// Remaining live-action currency.
    ///
    /// A creator spawn or trap past the remaining budget is refused;
    /// authored triggers neither check nor spend it.
    /// </summary>
    public int LiveBudget { get; private set; }

    /// <summary>
    /// Overwrites the balance rather than adding to it, so any leftover budget is lost.
    /// </summary>
    public void RefillLiveBudget() => LiveBudget = _scenario.Budgets.LivePoints;

    // ── Authored reactions ────────────────────────────────────────────────

    public TriggerRejection FireAuthored(GaltarexTriggerEventRef trigger, int tick)
    {
        // Each authored trigger fires once; a repeating effect is the job of
        // an interval trigger, not of a flag hidden in the interpreter.
        string key = $"{trigger.Kind}:{trigger.Argument}";
        // A repeat of a trigger that already fired returns None, not NoSuchTrigger. The key is
        // Kind plus Argument, so the same kind with a different argument fires separately.
        if (!_firedOnce.Add(key)) return TriggerRejection.None;

        // Authored fires run with no cursor and are never charged against the budget.
        return Fire(trigger, tick, cursor: null, charge: false);
    }

    private readonly HashSet<string> _firedOnce = new(StringComparer.Ordinal);

    // ── Creator actions ───────────────────────────────────────────────────

    /// <summary>A creator fire on a slot, charged against the live budget.</summary>
    public TriggerRejection FireCreator(string slot, int tick, (float X, float Z)? cursor)
        => Fire(GaltarexTriggerEventRef.CreatorFire(slot), tick, cursor, charge: true);

    /// <summary>
    /// Every slot a strategy names with "fire" — the whole creator control
    /// surface, enumerable at load so a startup check can vet it.
    /// </summary>
    public IReadOnlyList<string> CreatorSlots
    {
        get
        {
            var slots = new List<string>();
            // Rows whose On fails to parse become default and are then filtered by Kind. Distinct
            // keeps the first-seen order of the slots.
            slots.AddRange(_scenario.Triggers
                .Select(t => GaltarexTriggerEventRef.TryParse(t.On, out var parsed, out _) ? parsed : default)
                .Where(t => t.Kind == GaltarexTriggerEventKind.Fire)
                .Select(t => t.Argument)
                .Distinct(StringComparer.Ordinal));
            return slots;
        }
    }

    // ── Reinforcement palette ─────────────────────────────────────────────
    //
    // Numeric keys index these lists. The order is the scenario's own, so a
    // given scenario file always shows the same palette. A scenario that
    // declares no pool gets every creature (or hazard), in roster order.

    /// <summary>
    /// The spawn half of the palette — the roster, or the scenario's own
    /// declared pool if it names one, in order.
    /// </summary>
    public IReadOnlyList<GaltarexScenarioUnit> SpawnPalette =>
        _spawnPalette ??= ResolveSpawnPalette();

    /// <summary>
    /// The hazard half — the authored traps, or the declared trap pool.
    /// </summary>
    public IReadOnlyList<GaltarexScenarioTrap> TrapPalette =>
        _trapPalette ??= ResolveTrapPalette();

    /// <summary>
    /// An out-of-range index reports a cost of 0 instead of throwing.
    /// </summary>
    public int SpawnPaletteCost(int index) =>
        index < 0 || index >= SpawnPalette.Count ? 0 : UnitCost(SpawnPalette[index]);

    public int TrapPaletteCost(int index) =>
        index < 0 || index >= TrapPalette.Count ? 0 : TrapCost(TrapPalette[index]);

    /// <summary>
    /// A creator drop from the palette: pick an entry, click ground.
    ///
    /// Team 1 by construction — there is no "from" parameter here, and the
    /// palette carries no team anywhere.
    /// </summary>
    public TriggerRejection SpawnFromPalette(int index, float x, float z, int tick)
    {
        if (index < 0 || index >= SpawnPalette.Count)
            return TriggerRejection.NoSuchPaletteEntry;
        // Bounds are checked on the raw click with no margin. Only afterwards is the point clamped
        // 1.5 inward, so a click close to the edge is accepted but lands slightly inside.
        if (!_world.Arena.Contains(x, z, 0f))
            return TriggerRejection.PlacementOutOfBounds;

        GaltarexScenarioUnit unit = SpawnPalette[index];
        int cost = UnitCost(unit);
        // The budget is checked before the spawn and charged only after it, so a refused drop
        // costs nothing.
        if (cost > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

        (float sx, float sz) = _world.Arena.Clamp(x, z, 1.5f);
        _world.SpawnCreature(unit.CreatureId, sx, sz, teamId: 1, tick);
        Charge(cost);
        return TriggerRejection.None;
    }

    /// <summary>Same door, hazards.</summary>
    public TriggerRejection PlaceTrapFromPalette(int index, float x, float z, int tick)
    {
        if (index < 0 || index >= TrapPalette.Count)
            return TriggerRejection.NoSuchPaletteEntry;
        if (!_world.Arena.Contains(x, z, 0f))
            return TriggerRejection.PlacementOutOfBounds;

        GaltarexScenarioTrap trap = TrapPalette[index];
        int cost = TrapCost(trap);
        if (cost > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

        (float tx, float tz) = _world.Arena.Clamp(x, z, 1.5f);
        // When the trap cap refuses the drop, the budget is not charged.
        if (!_traps.TryDrop(trap, tx, tz, tick))
            return TriggerRejection.TrapLimitReached;

        Charge(cost);
        return TriggerRejection.None;
    }

    private IReadOnlyList<GaltarexScenarioUnit> ResolveSpawnPalette()
    {
        // No declaration: the whole roster, verbatim. A declaration replaces
        // the list; an entry naming no unit is skipped.
        if (_scenario.Master.SpawnPalette.Count == 0) return _scenario.Units;

        var pool = new List<GaltarexScenarioUnit>();
        foreach (string id in _scenario.Master.SpawnPalette)
        {
            GaltarexScenarioUnit? unit = _scenario.FindUnit(id);
            // Unknown ids are skipped, so a declared pool can resolve to empty, and numeric keys
            // then index only the ids that resolved.
            if (unit is not null) pool.Add(unit);
        }
        return pool;
    }

    private IReadOnlyList<GaltarexScenarioTrap> ResolveTrapPalette()
    {
        // No declaration: every authored hazard, verbatim.
        // Same rule as ResolveSpawnPalette — a declaration replaces the
        // list, and an entry naming no hazard is skipped.
        if (_scenario.Master.TrapPalette.Count == 0) return _scenario.Traps;

        var pool = new List<GaltarexScenarioTrap>();
        foreach (string kind in _scenario.Master.TrapPalette)
        {
            GaltarexScenarioTrap? trap = _scenario.FindTrap(kind);
            if (trap is not null) pool.Add(trap);
        }
        return pool;
    }

    private TriggerRejection Fire(
        GaltarexTriggerEventRef trigger, int tick, (float X, float Z)? cursor, bool charge)
    {
        bool matched = false;
        TriggerRejection lastRejection = TriggerRejection.None;

        // Every row whose event matches runs, in table order, and a rejection in one action does
        // not stop the actions after it.
        foreach (GaltarexScenarioTrigger row in _scenario.Triggers)
        {
            if (!GaltarexTriggerEventRef.TryParse(row.On, out GaltarexTriggerEventRef parsed, out _))
                continue;
            if (parsed != trigger) continue;

            matched = true;
            foreach (GaltarexScenarioAction action in row.Do)
            {
                TriggerRejection rejected = Execute(action, tick, cursor, charge);
                // lastRejection is the last rejection seen, not the most severe one: a later
                // rejection overwrites an earlier one.
                if (rejected != TriggerRejection.None) lastRejection = rejected;
            }
        }

        // NoSuchTrigger only when no row matched; rows that matched but did nothing still return
        // None.
        return matched ? lastRejection : TriggerRejection.NoSuchTrigger;
    }

    private TriggerRejection Execute(
        GaltarexScenarioAction action, int tick, (float X, float Z)? cursor, bool charge)
    {
        // An action runs one effect, checked in this order:
        // banner -> spawn -> trap.

        if (action.Banner is { } line)
        {
            _world.ShowBanner(line);
            Banner?.Invoke(line);
            return TriggerRejection.None;
        }

        if (action.Spawn is { } spawn)
        {
            GaltarexScenarioUnit? unit = _scenario.FindUnit(spawn.Unit);
            // An unknown unit or trap kind is reported as NoSuchTrigger, the same result as an
            // unmatched event.
            if (unit is null) return TriggerRejection.NoSuchTrigger;

            // The whole group is priced up front and checked all-or-nothing. For example, 3 units
            // costing 4 each need 12 points, and with 11 left none of them spawn.
            int cost = charge ? UnitCost(unit) * spawn.Count : 0;
            if (charge && cost > LiveBudget)
                return TriggerRejection.LiveBudgetExhausted;

            GaltarexPlacementRef place = Placement(spawn.At);
            for (int i = 0; i < spawn.Count; i++)
            {
                (float fx, float fz) = SpawnPointResolver.ResolveMember(place, _world.Arena, i, spawn.Count, cursor);
                // teamId is fixed at 1 — the master side. Never from a
                // trigger, a strategy, or a key: an action cannot name a team.
                _world.SpawnCreature(unit.CreatureId, fx, fz, teamId: 1, tick);
            }

            // When charge is false the cost is 0, and Charge returns without spending or raising
            // the event.
            Charge(cost);
            return TriggerRejection.None;
        }

        if (action.Trap is { } trapAction)
        {
            GaltarexScenarioTrap? trap = _scenario.FindTrap(trapAction.Kind);
            if (trap is null) return TriggerRejection.NoSuchTrigger;

            int cost = charge ? TrapCost(trap) : 0;
            if (charge && cost > LiveBudget)
                return TriggerRejection.LiveBudgetExhausted;

            (float tx, float tz) = SpawnPointResolver.ResolveAnchor(Placement(trapAction.At), _world.Arena, cursor);
            // As with palette drops, hitting the trap cap refuses the trap without charging for
            // it.
            if (!_traps.TryDrop(trap, tx, tz, tick))
                return TriggerRejection.TrapLimitReached;

            Charge(cost);
            return TriggerRejection.None;
        }

        // An action that sets none of the three effects does nothing and counts as success.
        return TriggerRejection.None;
    }

    private void Charge(int cost)
    {
        // A cost of zero or less changes nothing and raises no event.
        if (cost <= 0) return;
        LiveBudget -= cost;
        LiveBudgetSpent?.Invoke(cost, LiveBudget);
    }

    /// <summary>A unit's own cost, else the world's per-template default.</summary>
    private int UnitCost(GaltarexScenarioUnit unit) =>
        unit.Cost > 0 ? unit.Cost : _world.GetUnitCost(unit.CreatureId);

    /// <summary>
    /// A trap's cost is derived from its damage. Floored at 1 — a free trap
    /// is unlimited trap, which is exactly what the budget exists to stop.
    /// </summary>
    private static int TrapCost(GaltarexScenarioTrap trap) =>
        Math.Max(1, (int)MathF.Round(trap.Damage / 3f));

    /// <summary>
    /// An unparsable placement falls back to the cursor.
    /// </summary>
    private static GaltarexPlacementRef Placement(string expression) =>
        GaltarexPlacementRef.TryParse(expression, out GaltarexPlacementRef place, out _)
            ? place
            : new GaltarexPlacementRef(GaltarexPlacementKind.Cursor, string.Empty, 0f, 0f);
}
