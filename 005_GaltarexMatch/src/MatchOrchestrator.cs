using System;
using System.Collections.Generic;
using System.Numerics;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Owns one authoritative match. The host composes subsystems against an
/// <see cref="IMatchWorld"/>; this type sequences them deterministically.
/// </summary>
public sealed class MatchOrchestrator
{
    /// <summary>Bounded banner/announcement history for the field HUD.</summary>
    public const int BannerHistory = 8;

    private readonly IMatchWorld _world;
    private readonly List<string> _banners = new List<string>();

    public MatchOrchestrator(ScenarioDefinition scenario, IMatchWorld world,
                             string masterSessionId = "master",
                             MatchPacingPolicy? pacing = null)
    {
        Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        Traps = new TrapRunner(world, scenario.Budgets.MaxLiveTraps);
        Triggers = new TriggerEngine(scenario, world, Traps);
        Waves = new WaveRunner(scenario, world);
        Phases = new MatchPhaseRunner(scenario, world, Waves, pacing);
        Possession = new PossessionService(world, masterSessionId,
            scenario.Master.PossessionCooldownSeconds);

        // The handlers are wired after every subsystem exists. Phases.Start can settle at once,
        // and its handlers reach Triggers, Possession and Traps.
        Triggers.Banner += RecordBanner;
        Waves.WaveCleared += OnWaveCleared;
        Phases.PhaseChanged += OnPhaseChanged;
        Phases.Finished += OnFinished;
    }

    /// <summary>Host tick the match started at, or -1 before <see cref="Start"/>.</summary>
    public int StartedAtTick { get; private set; } = -1;

    /// <summary>Host tick the match finished at, or -1 while it runs.</summary>
    public int FinishedAtTick { get; private set; } = -1;

    public ScenarioDefinition Scenario { get; }
    public WaveRunner Waves { get; }
    public MatchPhaseRunner Phases { get; }
    public TriggerEngine Triggers { get; }
    public TrapRunner Traps { get; }
    public PossessionService Possession { get; }

    /// <summary>Authored outcome label for Victory/Defeat result events.</summary>
    public MatchOutcome Outcome => Phases.Outcome;

    /// <summary>True after the match settled into Result.</summary>
    public bool IsFinished => Phases.Phase == MatchPhase.Result;

    /// <summary>Most recent announcements, oldest first, bounded.</summary>
    public IReadOnlyList<string> Banners => _banners;

    /// <summary>
    /// The local master's last known cursor on the ground plane, replicated
    /// so the host can aim cursor-sourced creator triggers. Null until the
    /// master has moved while play is open.
    /// </summary>
    public (float X, float Z)? Cursor { get; set; }

    /// <summary>Begins the match: prep timer plus Start event wiring.</summary>
    public void Start(int tick)
    {
        // Start runs at most once; any later call is ignored.
        if (StartedAtTick >= 0)
            return;

        StartedAtTick = tick;
        // The budget refill and the authored Start triggers run while the phase is still
        // Initializing. With zero waves, Phases.Start settles Victory right away, and OnFinished
        // then clears traps and releases possession.
        Triggers.RefillLiveBudget();
        Triggers.FireAuthored(TriggerEventRef.Start, tick);
        Phases.Start(tick);
    }

    /// <summary>Advances the match by one host tick.</summary>
    public void Update(int tick)
    {
        // Before Start and after Result, a tick does nothing.
        if (StartedAtTick < 0 || IsFinished)
            return;

        Traps.Update(tick);
        Phases.Update(tick);
        Possession.Update(tick);
    }

    /// <summary>
    /// Fires a creator trigger by slot, aimed at the replicated cursor plane.
    /// </summary>
    public TriggerRejection FireCreatorTrigger(string slot, int tick)
    {
        if (IsFinished)
            return TriggerRejection.MatchFinished;

        return Triggers.FireCreator(slot, tick, Cursor);
    }

    /// <summary>Spawns a palette creature at the given ground position.</summary>
    public TriggerRejection SpawnUnit(int paletteIndex, float x, float z, int tick)
    {
        if (IsFinished)
            return TriggerRejection.MatchFinished;
        // Spawning and trap placement open at Prep. They stay allowed through WaveIntro, Wave and
        // Breather.
        if (Phases.Phase is MatchPhase.Initializing or MatchPhase.Seating)
            return TriggerRejection.PhaseLocked;

        return Triggers.SpawnFromPalette(paletteIndex, x, z, tick);
    }

    /// <summary>Places a palette trap at the given ground position.</summary>
    public TriggerRejection PlaceTrap(int paletteIndex, float x, float z, int tick)
    {
        if (IsFinished)
            return TriggerRejection.MatchFinished;
        if (Phases.Phase is MatchPhase.Initializing or MatchPhase.Seating)
            return TriggerRejection.PhaseLocked;

        return Triggers.PlaceTrapFromPalette(paletteIndex, x, z, tick);
    }

    /// <summary>Master ready check: hastens an indifferent prep.</summary>
    public bool SetMasterReady(bool ready) => !IsFinished && Phases.SetMasterReady(ready);

    /// <summary>A challenger's ready check: a ready seat is one fewer table.</summary>
    public bool SetSeatReady(int seatId, bool ready)
        => !IsFinished && Phases.SetSeatReady(seatId, ready);

    /// <summary>Master possession attempt.</summary>
    public PossessionRejection TryPossess(int agentEntityId, int tick)
    {
        // After Result, a possession attempt reports NoSuchUnit. OnFinished has already released
        // any held unit.
        if (IsFinished)
            return PossessionRejection.NoSuchUnit;

        return Possession.TryPossess(agentEntityId, tick, Waves.LiveBossCreatureId);
    }

    /// <summary>Host-requested abort (for example host quit while initializing).</summary>
    public void Abort(int tick)
    {
        if (IsFinished)
            return;

        // Phases.Abort raises Finished, and OnFinished then sets this again from the world's
        // current tick.
        FinishedAtTick = tick;
        Phases.Abort(tick);
    }

    /// <summary>Settles the stake pot across the final roster.</summary>
    public PrizeBreakdown Settle(long pot)
    {
        // Challenger results are built from the world at the moment of the call.
        return PrizeCalculator.Compute(pot, Outcome, Scenario.PrizePolicy, _world.BuildChallengerResults());
    }

    private void OnPhaseChanged(MatchPhase from, MatchPhase to)
    {
        // This fires on any exit from Prep. That includes the jump straight to Result when the
        // match is lost or aborted during Prep.
        if (from == MatchPhase.Prep)
            Triggers.FireAuthored(TriggerEventRef.PrepEnded, _world.CurrentTick);

        if (to != MatchPhase.WaveIntro)
            return;

        // The live budget is refilled at each wave intro, not when the wave itself begins.
        Triggers.RefillLiveBudget();
        // BeginNextWave runs only when the intro ends, so the index still names the upcoming wave.
        // It is zero-based, so index 0 of 3 shows "Wave 1 of 3".
        RecordBanner(
            $"Wave {Waves.NextWaveIndex + 1} of {Waves.WaveCount}");
    }

    private void OnWaveCleared(int waveIndex)
    {
        // Index 2 shows "Wave 3 cleared".
        RecordBanner($"Wave {waveIndex + 1} cleared");
        Triggers.FireAuthored(TriggerEventRef.WaveCleared(waveIndex), _world.CurrentTick);
    }

    private void OnFinished(MatchOutcome outcome)
    {
        // This handler runs for every settle: victory, defeat, abort, and the zero-wave start.
        FinishedAtTick = _world.CurrentTick;
        Possession.Release(_world.CurrentTick);
        Traps.Clear();

        RecordBanner(outcome switch
        {
            MatchOutcome.Victory => "Challengers cleared the gauntlet.",
            MatchOutcome.Defeat => "The gauntlet holds.",
            _ => "Match aborted."
        });
    }

    private void RecordBanner(string message)
    {
        _banners.Add(message);
        // The history holds at most 8 entries. The ninth banner drops the oldest one.
        if (_banners.Count > BannerHistory)
            _banners.RemoveAt(0);
    }
}
