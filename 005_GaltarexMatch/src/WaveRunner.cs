using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Owns the Warden's wave arc. Waves are <b>data</b> — spawns at placement points; the runner clears a wave
/// when its spawns have all died and advances the cursor.
/// </summary>
public sealed class WaveRunner
{
    /// <summary>Ticks after a spawn before the wave can be declared clear — spawns must register as live.</summary>
    public const int SpawnSettleTicks = 4;

    private readonly ScenarioDefinition _scenario;
    private readonly IMatchWorld _world;
    private readonly List<ScenarioWave> _waves;
    /// <summary>
    /// Stays -1 until the first BeginWave. CompleteWave and IsCleared key off this.
    /// </summary>
    private int _waveCursor = -1;

    public WaveRunner(ScenarioDefinition scenario, IMatchWorld world)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // The waves are copied once here. Later edits to scenario.Waves are not seen.
        _waves = scenario.Waves.ToList();
    }

    /// <summary>Which wave the cursor is on, or -1 before the round opens.</summary>
    public int CurrentWaveIndex => _waveCursor < 0 || _waveCursor >= _waves.Count ? -1 : _waves[_waveCursor].Index;

    public int WavesCleared { get; private set; }

    public int WaveCount => _waves.Count;

    /// <summary>The live boss this wave summoned, or 0.</summary>
    public int LiveBossCreatureId { get; private set; }

    public bool IsBossWave => Current?.BossUnit is { Length: > 0 };

    /// <summary>Tick the current wave spawned; clearing gates on this (see <see cref="SpawnSettleTicks"/>).</summary>
    public int SpawnedAtTick { get; private set; }

    /// <summary>Fired when a wave lands, so presentation can read "Wave 2/3 — incoming".</summary>
    public event Action<int>? WaveStarted;

    /// <summary>Fired when a wave clears and its reward is being set up, with the cleared wave's index.</summary>
    public event Action<int>? WaveCleared;

    /// <summary>The current wave's authored data, or null between waves.</summary>
    public ScenarioWave? Current => _waveCursor < 0 || _waveCursor >= _waves.Count ? null : _waves[_waveCursor];

    /// <summary>The wave after the current one, or null when the current wave is the last.</summary>
    public ScenarioWave? Next => _waveCursor + 1 >= _waves.Count ? null : _waves[_waveCursor + 1];

    public bool HasNextWave => Next != null;

    public int NextWaveIndex => Next?.Index ?? -1;

    /// <summary>
    /// True when every spawn has had its settle window and no Master unit is still alive.
    /// </summary>
    public bool IsCleared(int tick) =>
        _waveCursor >= 0
        && tick - SpawnedAtTick >= SpawnSettleTicks
        && _world.CountLiveMasterUnits() <= 0;

    /// <summary>
    /// Bank the current wave's tally, so the reward phase can run before the wave
    /// advances. The arc presses on with BeginNextWave rather than restarting.
    /// </summary>
    public void CompleteWave()
    {
        // No-op before the first wave. Each call adds one cleared wave; the cursor only moves in
        // BeginWave.
        if (_waveCursor < 0) return;
        WavesCleared++;
        LiveBossCreatureId = 0;
        WaveCleared?.Invoke(_waves[_waveCursor].Index);
    }

    /// <summary>Advance the arc one wave. No-op past the last wave.</summary>
    /// <param name="tick">Anchors the wave's one-shot spawns, for cost arbitration's causality order.</param>
    public void BeginNextWave(int tick)
    {
        // No-op past the last wave. Nothing is spawned and WaveStarted is not raised.
        if (_waveCursor + 1 >= _waves.Count) return;
        BeginWave(_waveCursor + 1, tick);
    }

    /// <summary>
    /// Spawn a wave by index — for arcs that branch to a wave the cursor arc skips, such as an earned-kindness
    /// variant. "Cleared" progress counts completed waves.
    /// </summary>
    public void BeginWave(int cursor, int tick)
    {
        // An out-of-range index is ignored silently. An in-range one may move the cursor backwards
        // and replay a wave.
        if (cursor < 0 || cursor >= _waves.Count) return;

        _waveCursor = cursor;
        ScenarioWave wave = _waves[cursor];
        // IsCleared counts from here: a wave spawned at tick 100 cannot read clear before tick
        // 104.
        SpawnedAtTick = tick;

        foreach (ScenarioSpawn spawn in wave.Spawns) SpawnSet(spawn, tick);

        // Reset first, so a wave with no boss never keeps the previous boss id.
        LiveBossCreatureId = 0;
        if (!string.IsNullOrWhiteSpace(wave.BossUnit))
        {
            ScenarioUnit? boss = _scenario.FindUnit(wave.BossUnit);
            // An unknown boss unit spawns nothing and leaves the id at 0. IsBossWave still reads
            // true from the authored name.
            if (boss != null)
            {
                LiveBossCreatureId = boss.CreatureId;
                (float x, float z) = SpawnPointResolver.ResolveAnchor(ResolvePlacement("region:center"), _world.Arena);
                _world.SpawnCreature(boss.CreatureId, x, z, MatchTeams.Master, tick);
            }
        }

        // Raised only after every spawn and the boss are placed.
        WaveStarted?.Invoke(wave.Index);
    }

    /// <summary>The Warden's boss fell.</summary>
    public void ClearLiveBoss() => LiveBossCreatureId = 0;

    private void SpawnSet(ScenarioSpawn spawn, int tick)
    {
        ScenarioUnit? unit = _scenario.FindUnit(spawn.Unit);
        // Unknown units are skipped silently.
        if (unit == null) return;

        PlacementRef placement = ResolvePlacement(spawn.At);
        for (int i = 0; i < spawn.Count; i++)
        {
            (float x, float z) = SpawnPointResolver.ResolveMember(placement, _world.Arena, i, spawn.Count);
            _world.SpawnCreature(unit.CreatureId, x, z, MatchTeams.Master, tick);
        }
    }

    private static PlacementRef ResolvePlacement(string expression) =>
        PlacementRef.TryParse(expression, out PlacementRef placement, out _)
            ? placement
            : new PlacementRef(PlacementKind.Region, "center", 0f, 0f);
}
