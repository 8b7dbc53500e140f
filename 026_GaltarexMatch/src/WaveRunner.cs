using GaltarexScenario = Galtarex.Contracts.ScenarioDefinition;
using GaltarexScenarioWave = Galtarex.Contracts.ScenarioWave;
using GaltarexScenarioUnit = Galtarex.Contracts.ScenarioUnit;

namespace Galtarex.Match;

/// <summary>
/// Drives the wave cycle: spawn a wave, wait for it to be cleared, go again.
///
/// Deliberately small and separate from spawning. <see cref="TriggerEngine"/>
/// owns *what* can be spawned and what it costs; this owns *when the next
/// wave comes*. A wave is over when no master-team entity is left alive —
/// that is the whole clear condition (see
/// <see cref="IMatchWorld.CountLiveMasterUnits"/>).
/// </summary>
public sealed class WaveRunner
{
    private readonly GaltarexScenario _scenario;
    private readonly IMatchWorld _world;
    private readonly List<GaltarexScenarioWave> _waves;
    /// <summary>
    /// -1 means no wave has begun yet: Current is null and IsCleared is false.
    /// </summary>
    private int _waveCursor = -1;

    public WaveRunner(GaltarexScenario scenario, IMatchWorld world)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _waves = scenario.Waves.ToList();
    }

    /// <summary>Fired when a wave has been spawned.</summary>
    public event Action<int>? WaveStarted;

    /// <summary>Fired once when a wave's creatures are all gone.</summary>
    public event Action<int>? WaveCleared;

    /// <summary>
    /// Returns the wave's own Index field, not its position in the list.
    /// </summary>
    public int CurrentWaveIndex => _waveCursor < 0 || _waveCursor >= _waves.Count ? -1 : _waves[_waveCursor].Index;
    public int WavesCleared { get; private set; }
    public int WaveCount => _waves.Count;

    /// <summary>The wave currently being fought.</summary>
    public GaltarexScenarioWave? Current =>
        _waveCursor < 0 || _waveCursor >= _waves.Count ? null : _waves[_waveCursor];

    /// <summary>The wave that follows the current one, if any.</summary>
    public GaltarexScenarioWave? Next =>
        _waveCursor + 1 >= _waves.Count ? null : _waves[_waveCursor + 1];

    public bool HasNextWave => Next is not null;

    public int NextWaveIndex => Next?.Index ?? -1;

    /// <summary>
    /// The creature template of the current wave's boss, captured at
    /// <see cref="BeginWave"/> time; 0 while no boss wave is running.
    /// </summary>
    public int LiveBossCreatureId { get; private set; }

    /// <summary>
    /// True when the current wave names a boss unit.
    /// </summary>
    public bool IsBossWave => Current?.BossUnit is { Length: > 0 };

    /// <summary>When the current wave's creatures were placed, in ticks.</summary>
    public int SpawnedAtTick { get; private set; }

    /// <summary>Ticks a wave gets to fill in before it can count as cleared.</summary>
    public const int SpawnSettleTicks = 4;

    /// <summary>
    /// True once every master creature this wave placed is gone.
    ///
    /// Waits out the settle window first, so a wave still being built is
    /// not counted as cleared.
    /// </summary>
    public bool IsCleared(int tick) =>
        _waveCursor >= 0
        && tick - SpawnedAtTick >= SpawnSettleTicks
        && _world.CountLiveMasterUnits() <= 0;

    /// <summary>
    /// Ends the current wave's bookkeeping <i>without</i> starting the next.
    ///
    /// Split from <see cref="BeginNextWave"/> so the caller can let something
    /// happen in between, on its own tick.
    /// </summary>
    public void CompleteWave()
    {
        // Before any wave has begun this does nothing. The caller must call it once per clear,
        // because nothing here stops a second call from counting the wave again.
        if (_waveCursor < 0) return;
        WavesCleared++;
        LiveBossCreatureId = 0;
        WaveCleared?.Invoke(_waves[_waveCursor].Index);
    }

    /// <summary>
    /// Starts the next wave; does nothing when there is none.
    /// </summary>
    public void BeginNextWave(int tick)
    {
        if (_waveCursor + 1 >= _waves.Count) return;
        BeginWave(_waveCursor + 1, tick);
    }

    /// <summary>
    /// Starts spawning wave <paramref name="cursor"/>, with no clear check.
    /// An out-of-range cursor is ignored.
    /// </summary>
    public void BeginWave(int cursor, int tick)
    {
        if (cursor < 0 || cursor >= _waves.Count) return;
        // The cursor moves before anything is spawned, so Current already names the new wave while
        // its spawns are placed.
        _waveCursor = cursor;

        GaltarexScenarioWave wave = _waves[cursor];
        // The settle window counts from here, the tick the spawns were placed.
        SpawnedAtTick = tick;
        foreach (Contracts.ScenarioSpawn spawn in wave.Spawns)
            SpawnSet(spawn, tick);

        // The boss id is reset first, so a boss name that finds no unit leaves the wave running
        // with no boss.
        LiveBossCreatureId = 0;
        if (!string.IsNullOrWhiteSpace(wave.BossUnit))
        {
            Contracts.ScenarioUnit? boss = _scenario.FindUnit(wave.BossUnit);
            if (boss is not null)
            {
                LiveBossCreatureId = boss.CreatureId;
                (float bx, float bz) = SpawnPointResolver.ResolveAnchor(
                    ResolvePlacement("region:center"), _world.Arena);
                _world.SpawnCreature(boss.CreatureId, bx, bz, teamId: 1, tick);
            }
        }

        WaveStarted?.Invoke(wave.Index);
    }

    /// <summary>Forgets the live boss.</summary>
    public void ClearLiveBoss() => LiveBossCreatureId = 0;

    private void SpawnSet(Contracts.ScenarioSpawn spawn, int tick)
    {
        GaltarexScenarioUnit? unit = _scenario.FindUnit(spawn.Unit);
        // A spawn naming an unknown unit is skipped silently and the rest of the wave still
        // spawns.
        if (unit is null) return;

        Contracts.PlacementRef place = ResolvePlacement(spawn.At);
        for (int i = 0; i < spawn.Count; i++)
        {
            (float x, float z) = SpawnPointResolver.ResolveMember(
                place, _world.Arena, i, spawn.Count);
            _world.SpawnCreature(unit.CreatureId, x, z, teamId: 1, tick);
        }
    }

    /// <summary>
    /// An unparsable placement falls back to the center region.
    /// </summary>
    private static Contracts.PlacementRef ResolvePlacement(string expression) =>
        Contracts.PlacementRef.TryParse(expression, out Contracts.PlacementRef place, out _)
            ? place
            : new Contracts.PlacementRef(Contracts.PlacementKind.Region, "center", 0, 0);
}
