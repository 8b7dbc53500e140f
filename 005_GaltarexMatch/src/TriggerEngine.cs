using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The behaviour graph at runtime. It dispatches <b>event → action
/// primitive</b>: a scenario declares what fires, the engine only knows spawn / trap / banner, so a new
/// scenario authors a graph instead of recompiling.
///
/// <para>Every charged Master spawn and trap draws one budget, the <b>Live Entity Budget</b>. Traps
/// draw it too (cost by damage). Refilling it is the host's call at round start. When the budget is dry a
/// Creator spawn is <b>refused, not queued</b>.</para>
/// </summary>
public sealed class TriggerEngine
{
    private readonly ScenarioDefinition _scenario;
    private readonly IMatchWorld _world;
    private readonly TrapRunner _traps;
    private IReadOnlyList<ScenarioUnit>? _spawnPalette;
    private IReadOnlyList<ScenarioTrap>? _trapPalette;

    /// <summary>
    /// Keys are "Kind:Argument" compared ordinally. The same kind with a different argument counts
    /// as a separate event.
    /// </summary>
    private readonly HashSet<string> _firedOnce = new(StringComparer.Ordinal);

    public TriggerEngine(ScenarioDefinition scenario, IMatchWorld world, TrapRunner traps)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _traps = traps ?? throw new ArgumentNullException(nameof(traps));
    }

    /// <summary>Live Entity Budget remaining this round.</summary>
    public int LiveBudget { get; private set; }

    /// <summary>Banners (warden copy) the scenario authored, for the presentation seam.</summary>
    public event Action<string>? Banner;

    /// <summary>Fired whenever the budget is drawn on — a Creator spawn or a trap — with cost and new total.</summary>
    public event Action<int, int>? LiveBudgetSpent;

    /// <summary>
    /// Replaces the budget rather than adding to it, so unspent points do not carry into the next
    /// round.
    /// </summary>
    public void RefillLiveBudget() => LiveBudget = _scenario.Budgets.LivePoints;

    /// <summary>
    /// An authored lifecycle event fires (`start`, `wave_cleared`, …). Each distinct event fires at most once per
    /// match. <paramref name="tick"/> anchors any spawn that follows.
    /// </summary>
    public TriggerRejection FireAuthored(TriggerEventRef trigger, int tick)
    {
        string reference = $"{trigger.Kind}:{trigger.Argument}";
        // A repeat of an already-fired reference returns None, not NoSuchTrigger. Authored fires
        // never charge the budget.
        if (!_firedOnce.Add(reference)) return TriggerRejection.None;
        return Fire(trigger, tick, cursor: null, charge: false);
    }

    /// <summary>
    /// A Creator fires a `button:` slot at its cursor. Reports when no trigger matches the slot,
    /// so the HUD can tell "that button does nothing here" from "I can't afford it".
    /// </summary>
    public TriggerRejection FireCreator(string slot, int tick, (float X, float Z)? cursor)
        => Fire(TriggerEventRef.CreatorFire(slot), tick, cursor, charge: true);

    /// <summary>
    /// The Warden's spawn roster, in scenario order: the authored <c>spawn_palette</c>, resolved to units,
    /// or — empty — every unit. This is the master side's creature menu, and the scenario decides which
    /// units are on it.
    /// </summary>
    public IReadOnlyList<ScenarioUnit> SpawnPalette => _spawnPalette ??= ResolveSpawnPalette();

    /// <summary>
    /// The Warden's trap roster — the authored <c>trap_palette</c>, resolved, or all.
    /// </summary>
    public IReadOnlyList<ScenarioTrap> TrapPalette => _trapPalette ??= ResolveTrapPalette();

    /// <summary>What one Warden spawn of this unit costs, for the affordance readout.</summary>
    public int SpawnPaletteCost(int index)
    {
        // An out-of-range index reads as cost 0, the same as a free entry.
        if (index < 0 || index >= SpawnPalette.Count) return 0;
        return UnitCost(SpawnPalette[index]);
    }

    /// <summary>What one trap of this kind costs.</summary>
    public int TrapPaletteCost(int index)
    {
        if (index < 0 || index >= TrapPalette.Count) return 0;
        return TrapCost(TrapPalette[index]);
    }

    /// <summary>
    /// The Warden places one of their <b>own</b> creatures. The roster is the authored <c>spawn_palette</c> —
    /// itself a scenario decision, so a blitz counters by omitting a creature, not by changing the engine.
    /// Bounds-checked and budget-drawn like a scripted <c>button:</c> spawn.
    /// </summary>
    public TriggerRejection SpawnFromPalette(int index, float x, float z, int tick)
    {
        if (index < 0 || index >= SpawnPalette.Count) return TriggerRejection.NoSuchPaletteEntry;
        // The raw point must lie inside the arena. It is then clamped with a 1.5 margin before
        // use.
        if (!_world.Arena.Contains(x, z, 0f)) return TriggerRejection.PlacementOutOfBounds;

        ScenarioUnit unit = SpawnPalette[index];
        int cost = UnitCost(unit);
        // The budget is only checked here. Charge runs after the spawn succeeds.
        if (cost > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

        (float sx, float sz) = _world.Arena.Clamp(x, z, 1.5f);
        _world.SpawnCreature(unit.CreatureId, sx, sz, MatchTeams.Master, tick);
        Charge(cost);
        return TriggerRejection.None;
    }

    /// <summary>The Warden hides a trap — a hazard that spends budget to spare their units.</summary>
    public TriggerRejection PlaceTrapFromPalette(int index, float x, float z, int tick)
    {
        if (index < 0 || index >= TrapPalette.Count) return TriggerRejection.NoSuchPaletteEntry;
        if (!_world.Arena.Contains(x, z, 0f)) return TriggerRejection.PlacementOutOfBounds;

        ScenarioTrap trap = TrapPalette[index];
        int cost = TrapCost(trap);
        if (cost > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

        (float hx, float hz) = _world.Arena.Clamp(x, z, 1.5f);
        // TryDrop runs before Charge, so a full trap list costs nothing.
        if (!_traps.TryDrop(trap, hx, hz, tick)) return TriggerRejection.TrapLimitReached;

        Charge(cost);
        return TriggerRejection.None;
    }

    /// <summary>
    /// Runs once through the lazy SpawnPalette property, so the roster is fixed after the first
    /// read. An empty palette means every unit. Ids that don't resolve are dropped, so a palette of
    /// only unknown ids gives an empty roster, not every unit.
    /// </summary>
    private IReadOnlyList<ScenarioUnit> ResolveSpawnPalette()
    {
        if (_scenario.Master.SpawnPalette.Count == 0) return _scenario.Units;

        var units = new List<ScenarioUnit>();
        foreach (string id in _scenario.Master.SpawnPalette)
        {
            ScenarioUnit? unit = _scenario.FindUnit(id);
            if (unit != null) units.Add(unit);
        }
        return units;
    }

    /// <summary>
    /// Same rules as ResolveSpawnPalette: resolved once, an empty palette means all traps, and
    /// unknown ids are dropped.
    /// </summary>
    private IReadOnlyList<ScenarioTrap> ResolveTrapPalette()
    {
        if (_scenario.Master.TrapPalette.Count == 0) return _scenario.Traps;

        var traps = new List<ScenarioTrap>();
        foreach (string id in _scenario.Master.TrapPalette)
        {
            ScenarioTrap? trap = _scenario.FindTrap(id);
            if (trap != null) traps.Add(trap);
        }
        return traps;
    }

    /// <summary>
    /// Every unique <c>button:</c> slot any trigger declares, in authored order — the Creator HUD's whole
    /// vocabulary.
    /// </summary>
    public IReadOnlyList<string> CreatorSlots
    {
        get
        {
            // Builds a new list on every read. Distinct keeps the first occurrence, so authored
            // order holds.
            var slots = new List<string>();
            slots.AddRange(
                _scenario.Triggers
                    .Select(t => TriggerEventRef.TryParse(t.On, out TriggerEventRef trigger, out _) ? trigger : default)
                    .Where(t => t.Kind == TriggerEventKind.CreatorFire)
                    .Select(t => t.Argument)
                    .Distinct(StringComparer.Ordinal));
            return slots.AsReadOnly();
        }
    }

    private TriggerRejection Fire(TriggerEventRef trigger, int tick, (float X, float Z)? cursor, bool charge)
    {
        // found is set by any matching trigger, even if all of its actions are rejected.
        bool found = false;
        TriggerRejection lastRejection = TriggerRejection.None;

        // Every matching trigger runs, and one rejected action does not stop the rest.
        foreach (ScenarioTrigger candidate in _scenario.Triggers)
        {
            if (!TriggerEventRef.TryParse(candidate.On, out TriggerEventRef match, out _)) continue;
            if (match != trigger) continue;

            found = true;
            foreach (ScenarioAction action in candidate.Do)
            {
                TriggerRejection result = Execute(action, tick, cursor, charge);
                // lastRejection holds the last rejection seen, not the most severe one.
                if (result != TriggerRejection.None) lastRejection = result;
            }
        }

        if (!found) return TriggerRejection.NoSuchTrigger;
        return lastRejection;
    }

    private TriggerRejection Execute(ScenarioAction action, int tick, (float X, float Z)? cursor, bool charge)
    {
        // Only one primitive runs per action. Banner takes precedence over spawn, and spawn over
        // trap.
        if (action.Banner is { } text)
        {
            // Banners are free — warden copy costs a line of text, not combat.
            _world.ShowBanner(text);
            Banner?.Invoke(text);
            return TriggerRejection.None;
        }

        if (action.Spawn is { } spawn)
        {
            ScenarioUnit? unit = _scenario.FindUnit(spawn.Unit);
            // An unknown unit is reported as NoSuchTrigger.
            if (unit == null) return TriggerRejection.NoSuchTrigger;

            // An uncharged spawn costs 0. A charged group is all-or-nothing: cost 3 × count 4
            // needs 12 points up front, or no member spawns.
            int perMember = charge ? UnitCost(unit) : 0;
            int total = perMember * spawn.Count;
            if (charge && total > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

            PlacementRef placement = Placement(spawn.At);
            for (int i = 0; i < spawn.Count; i++)
            {
                (float sx, float sz) = SpawnPointResolver.ResolveMember(placement, _world.Arena, i, spawn.Count, cursor);
                _world.SpawnCreature(unit.CreatureId, sx, sz, MatchTeams.Master, tick);
            }
            // Charge(0) returns early, so uncharged spawns raise no LiveBudgetSpent.
            Charge(total);
            return TriggerRejection.None;
        }

        if (action.Trap is { } trapAction)
        {
            ScenarioTrap? trap = _scenario.FindTrap(trapAction.Kind);
            if (trap == null) return TriggerRejection.NoSuchTrigger;

            int cost = charge ? TrapCost(trap) : 0;
            if (charge && cost > LiveBudget) return TriggerRejection.LiveBudgetExhausted;

            (float x, float z) = SpawnPointResolver.ResolveAnchor(Placement(trapAction.At), _world.Arena, cursor);
            // TryDrop runs before Charge, so a refused drop leaves the budget untouched.
            if (!_traps.TryDrop(trap, x, z, tick)) return TriggerRejection.TrapLimitReached;
            Charge(cost);
            return TriggerRejection.None;
        }

        // An action with no banner, spawn or trap is a successful no-op.
        return TriggerRejection.None;
    }

    private void Charge(int cost)
    {
        // A cost of zero or less leaves the budget alone and raises no event.
        if (cost <= 0) return;
        LiveBudget -= cost;
        LiveBudgetSpent?.Invoke(cost, LiveBudget);
    }

    /// <summary>
    /// A positive authored Cost overrides the world's price.
    /// </summary>
    private int UnitCost(ScenarioUnit unit) =>
        unit.Cost > 0 ? unit.Cost : _world.GetUnitCost(unit.CreatureId);

    /// <summary>A trap's budget price: cost tracks its damage, so chip hazards are cheap spam.</summary>
    private static int TrapCost(ScenarioTrap trap) =>
        Math.Max(1, (int)MathF.Round(trap.Damage / 3f));

    /// <summary>
    /// An unparseable placement falls back to the cursor. WaveRunner falls back to region center
    /// instead.
    /// </summary>
    private static PlacementRef Placement(string expression) =>
        PlacementRef.TryParse(expression, out PlacementRef placement, out _)
            ? placement
            : new PlacementRef(PlacementKind.Cursor, string.Empty, 0f, 0f);
}
