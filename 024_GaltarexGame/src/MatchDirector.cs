/*
 * Runs one match through its session on each engine frame and turns session state into read-only
 * values for the HUD and the renderer. The constructor builds and starts the session for the local
 * seat plan. Loop pushes the cursor, ticks the session, publishes the snapshot to the timeline and
 * rebuilds the cached HUD state. Player commands are checked against the seat role and passed to
 * the match or the world, and refusals are stored as text in LastRejection. After the session
 * finishes, Loop settles the pot, and Shutdown later writes telemetry and disposes the monitor and
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using TalvoVia;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using Talnodor.TopDown.Aldeto;
using Log = TalvoVia.Log;

namespace Galtarex.Game;

/// Drives a Galtarex match on the engine loop and exposes presentation state.
///
/// This object owns no rules of its own. It advances <see cref="MatchSession"/>
/// — which owns the simulation, the director and the outcome rule — one
/// tick per engine frame, exposes the created arena geometry for drawing, and
/// forwards HUD commands into the director. When the session ends it logs the
/// outcome and settles the pot exactly once.
public sealed class MatchDirector : GameObject, IMatchView, IMasterVerbs, IChallengerVerbs
{
    /// <summary>
    /// Null when startup failed or after Shutdown. Every property falls back to a default and every
    /// command returns early while it is null.
    /// </summary>
    MatchSession? _session;
    MatchMonitor? _monitor;
    readonly ScenarioDefinition _scenario;
    readonly ulong _seed;
    /// <summary>
    /// Assigned only after the session starts, so it stays null if startup throws. Shutdown reads
    /// it only when a session still exists.
    /// </summary>
    MatchIdentity _identity = null!;
    readonly GaltarexTelemetryConfig _telemetry;
    readonly long _pot;
    LocalSeatPlan _seatPlan;
    /// <summary>
    /// Stays null until the session finishes and Loop settles the pot, so an early Shutdown writes
    /// a summary with no settlement.
    /// </summary>
    PrizeBreakdown? _settlement;
    string? _failure;
    TransientMessage _lastRejection;
    readonly List<TrapView> _traps = new List<TrapView>();
    /// <summary>
    /// Rebuilt by RefreshTraps. Challenger seats get a version passed through
    /// HudVisibility.ForChallenger.
    /// </summary>
    HudState _visibleHud = new HudState();
    public SnapshotTimeline Timeline { get; } = new SnapshotTimeline();
    public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;

    public MatchDirector(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexTelemetryConfig? telemetry = null,
        long pot = 1000,
        GaltarexSocialConfig? social = null,
        LocalSeatPlan? seatPlan = null,
        GaltarexPilotsConfig? pilots = null)
        : base("", false)
    {
        Depth = -1000;
        _scenario = scenario;
        // The resolved seed is kept for the identity and the telemetry summary, while the session
        // itself receives the raw override.
        _seed = seedOverride ?? scenario.Arena.RngSeed;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = pot;
        // With no plan given, the local player takes the master seat.
        _seatPlan = seatPlan ?? LocalSeatPlan.Create("master");

        try
        {
            _session = MatchSession.Create(scenario, seedOverride, social, pilots);
            // The class is resolved against the simulation's classes before the seat's role is
            // read for MasterIsSeated and Start.
            _seatPlan = _seatPlan.ResolveClass(_session.Simulation.AvailableClasses);
            _session.Match.Phases.MasterIsSeated = _seatPlan.IsMaster;

            // Only the human seats from the plan are passed to Start. A challenger's class choice
            // is issued as a world command after Start.
            _session.Start(_seatPlan.HumanSeats);
            if (!_seatPlan.IsMaster)
                _session.World.IssueSelectClass(_seatPlan.SeatId, _seatPlan.ClassId);
            _monitor = MatchMonitor.For(_session, _telemetry.HeartbeatSeconds);
            _identity = MatchIdentity.Load(AppContext.BaseDirectory, _seed);
            Arena = _session.World.Arena;
            ArenaLayout = _session.Simulation.BuildSnapshot(true, false).ArenaLayout;
            RefreshTraps();
        }
        catch (Exception error) when (error is InvalidOperationException
                                            or ScenarioFormatException)
        {
            // The message is kept in Failure for display, and the partly built monitor and session
            // are disposed and cleared, leaving the object inert.
            _failure = error.Message;
            Log.Error($"Match failed to start: {error.Message}");
            _monitor?.Dispose();
            _monitor = null;
            _session?.Dispose();
            _session = null;
        }
    }

    public MatchSession? Session => _session;

    /// Latest replicated snapshot, or null before the match has started.
    public BrileTec.Simulation.Snapshot.WorldStateSnapshot? Snapshot =>
        _session?.Simulation.LastSnapshot;

    public BrileTec.Simulation.World.ArenaLayout? ArenaLayout { get; private set; }

    public int CurrentTick => _session?.CurrentTick ?? 0;

    public bool IsFinished => _session?.IsFinished ?? false;

    public int SeatId => _seatPlan.SeatId;

    public bool IsMasterSeat => _seatPlan.IsMaster;

    public MatchOutcome Outcome => _session?.Outcome ?? MatchOutcome.InProgress;

    public string? Failure => _failure;

    /// Most recent command the simulation refused, as player-facing text, or null.
    public string? LastRejection
    {
        get => _lastRejection.Value;
        set => _lastRejection.Set(value);
    }

    /// Latest mouse cursor position in arena metres (x, z).
    public (float X, float Z) Cursor { get; set; }

    public string ScenarioName => _scenario.Name;

    public string ScenarioId => _scenario.Id;

    public string ScenarioTheme => _scenario.Arena.Theme;

    //---------------------------------------------------- match state, presentation

    public int WaveIndex => _session?.Match.Waves.CurrentWaveIndex ?? -1;

    public int WaveCount => _scenario.Waves.Count;

    public string WaveStateText => _session?.Match.Phases.Phase.ToString() ?? string.Empty;

    public MatchPhase MatchPhase => _session?.Match.Phases.Phase ?? MatchPhase.Lobby;

    /// <summary>
    /// Returns -1 when there is no session, so callers can tell this apart from a phase that has
    /// zero ticks left.
    /// </summary>
    public int PhaseRemainingTicks => _session?.Match.Phases.PhaseRemainingTicks(_session.CurrentTick) ?? -1;

    public int PhaseTotalTicks => _session?.Match.Phases.PhaseTotalTicks ?? 0;

    /// <summary>
    /// Zero until the match records a start tick. For example, a start at tick 100 and a current
    /// tick of 160 give 60, and Max keeps the result from going below zero.
    /// </summary>
    public int MatchElapsedTicks => _session is { Match.StartedAtTick: >= 0 } session
        ? Math.Max(0, session.CurrentTick - session.Match.StartedAtTick)
        : 0;

    public bool IsBossWave => _session?.Match.Phases.IsBossWave ?? false;

    public bool MasterReady => _session?.Match.Phases.MasterReady ?? false;

    public int ReadySeats => _session?.Match.Phases.ReadySeats ?? 0;

    public int ReadySeatsNeeded => _session?.Match.Phases.ReadySeatsNeeded ?? 0;

    /// Lobby countdown in ticks; always -1, as no countdown is run here.
    public int LobbyStartRemainingTicks => -1;

    // ---- master HUD / placement state (presentation only) ----

    public int LiveBudgetMax => _visibleHud.LiveBudgetMax;

    /// <summary>
    /// Master-only palettes are rebuilt as new lists on every read. Challenger seats and failed
    /// sessions get empty arrays.
    /// </summary>
    public IReadOnlyList<string> SpawnPalette => IsMasterSeat && _session is not null
        ? new List<string>(_session.Match.Triggers.SpawnPalette.Select(u => u.Key))
        : Array.Empty<string>();

    public IReadOnlyList<string> TrapPalette => IsMasterSeat && _session is not null
        ? new List<string>(_session.Match.Triggers.TrapPalette.Select(t => t.Kind))
        : Array.Empty<string>();

    /// <summary>
    /// Costs are read by index from the palette, so entry i lines up with entry i of SpawnPalette.
    /// </summary>
    public IReadOnlyList<int> SpawnPaletteCosts => IsMasterSeat && _session is not null
        ? new List<int>(System.Linq.Enumerable.Range(0, _session.Match.Triggers.SpawnPalette.Count)
            .Select(index => _session.Match.Triggers.SpawnPaletteCost(index)))
        : Array.Empty<int>();

    public IReadOnlyList<int> TrapPaletteCosts => IsMasterSeat && _session is not null
        ? new List<int>(System.Linq.Enumerable.Range(0, _session.Match.Triggers.TrapPalette.Count)
            .Select(index => _session.Match.Triggers.TrapPaletteCost(index)))
        : Array.Empty<int>();

    public IReadOnlyList<float> TrapPaletteRadii => IsMasterSeat && _session is not null
        ? new List<float>(_session.Match.Triggers.TrapPalette.Select(trap => trap.RadiusMeters))
        : Array.Empty<float>();


    public MasterTool ActiveTool { get; set; }

    public int SelectedPaletteIndex { get; set; }

    public bool PaletteDragActive { get; set; }

    public int MasterUnits => _session?.World.CountLiveMasterUnits() ?? 0;

    public int LiveChallengers => _session?.World.CountLiveChallengers() ?? 0;

    public int LiveBudget => _visibleHud.LiveBudget;

    public IReadOnlyList<TrapView> Traps => _visibleHud.Traps ?? Array.Empty<TrapView>();

    public int MaxLiveTraps => _visibleHud.MaxLiveTraps;

    public int PossessedEntityId => _session?.Match.Possession.PossessedEntityId ?? 0;

    public int PossessionCooldownTicks => _visibleHud.PossessionCooldownTicks;

    /// <summary>
    /// Challenger seats always see no creator slots, even while a session exists.
    /// </summary>
    public IReadOnlyList<string> CreatorSlots => IsMasterSeat ? _session?.Match.Triggers.CreatorSlots ?? Array.Empty<string>() : Array.Empty<string>();

    /// Latest banner text, or null when nothing is being announced.
    public string? Banner =>
        _session is { Match.Banners.Count: > 0 } session
            ? session.Match.Banners[^1]
            : null;

    /// Entity id of the boss the director is tracking, or 0 when none is live.
    public int LiveBossCreatureId => _session?.Match.Waves.LiveBossCreatureId ?? 0;

    /// World-metre radius of the trap currently armed on the ground, for the
    /// click-place ghost; 0 when no trap tool is selected.
    public float TrapGhostRadius
    {
        get
        {
            // For a challenger, TrapPaletteRadii is empty, so every index falls out of range and
            // this returns 0. For a master with two trap radii, index 2 also returns 0.
            if (ActiveTool != MasterTool.Trap || SelectedPaletteIndex < 0 ||
                SelectedPaletteIndex >= TrapPaletteRadii.Count)
            {
                return 0f;
            }

            return TrapPaletteRadii[SelectedPaletteIndex];
        }
    }

    /// One-line status for the HUD; always null here.
    public string? StatusLine => null;
    public string SeatClassId => _seatPlan.ClassId;

    public MatchEnded? Result { get; private set; }

    public void FireTrigger(int slotIndex, float cursorX, float cursorZ)
    {
        // Non-master seats are ignored without any rejection text. A bad slot index sets rejection
        // text without touching the match.
        if (_session is null || !IsMasterSeat) return;
        var slots = _session.Match.Triggers.CreatorSlots;
        if (slotIndex < 0 || slotIndex >= slots.Count)
        {
            LastRejection = RejectionText.NoSuchSlot(slotIndex);
            return;
        }

        // The cursor is written to the match before firing, so the trigger uses the coordinates
        // passed in rather than the cursor from the last frame.
        _session.Match.Cursor = (cursorX, cursorZ);
        var rejection = _session.Match.FireCreatorTrigger(slots[slotIndex], _session.CurrentTick);
        // A successful call clears any earlier rejection, so the text always describes the latest
        // command.
        LastRejection = rejection == TriggerRejection.None
            ? null
            : RejectionText.Describe(rejection);
    }

    public void SpawnUnit(int paletteIndex, float x, float z)
    {
        if (_session is null || !IsMasterSeat) return;
        var rejection = _session.Match.SpawnUnit(paletteIndex, x, z, _session.CurrentTick);
        LastRejection = rejection == TriggerRejection.None
            ? null
            : RejectionText.Describe(rejection);
    }

    public void PlaceTrap(int paletteIndex, float x, float z)
    {
        if (_session is null || !IsMasterSeat) return;
        var rejection = _session.Match.PlaceTrap(paletteIndex, x, z, _session.CurrentTick);
        LastRejection = rejection == TriggerRejection.None
            ? null
            : RejectionText.Describe(rejection);
    }

    public void SetReady(bool ready)
    {
        // Ready changes are refused without a message once the match has a result. A false return
        // from the match means nothing was waiting for a ready state.
        if (_session is null || Result is not null) return;
        bool changed = IsMasterSeat ? _session.Match.SetMasterReady(ready) : _session.Match.SetSeatReady(SeatId, ready);
        if (!changed)
            LastRejection = "nothing to ready for right now";
    }

    public void Possess(int entityId)
    {
        if (_session is null || !IsMasterSeat) return;
        var rejection = _session.Match.TryPossess(entityId, _session.CurrentTick);
        LastRejection = rejection == PossessionRejection.None
            ? null
            : RejectionText.Describe(rejection, PossessionCooldownTicks);
    }

    public void Release()
    {
        // Release, Steer and AttackNow report no rejection. They do nothing for challenger seats
        // and when there is no session.
        if (IsMasterSeat) _session?.Match.Possession.Release(_session.CurrentTick);
    }

    public void Steer(float directionX, float directionZ)
    {
        if (IsMasterSeat) _session?.Match.Possession.Steer(directionX, directionZ, _session.CurrentTick);
    }

    public void AttackNow(int targetEntityId)
    {
        if (IsMasterSeat) _session?.Match.Possession.AttackNow(targetEntityId, _session.CurrentTick);
    }

    public void SendChallengerInput(
        float moveX,
        float moveZ,
        ChallengerInputFlags flags,
        float attackX,
        float attackZ)
    {
        // The master seat cannot send challenger input. For a challenger, a move command is issued
        // on every call, carrying the sprint and block flags.
        if (_session is null || IsMasterSeat)
            return;
        _session.World.IssueChallengerMove(
            SeatId,
            moveX,
            moveZ,
            flags.HasFlag(ChallengerInputFlags.IsSprinting),
            flags.HasFlag(ChallengerInputFlags.IsBlocking));
        // An attack is issued only when its flag is set, aimed at the given point.
        if (flags.HasFlag(ChallengerInputFlags.IsAttacking))
            _session.World.IssueChallengerAttack(SeatId, attackX, attackZ);
    }
    public void SendCastSkill(int hotbarSlot, float targetX, float targetZ)
    {
        if (_session is not null && !IsMasterSeat)
            _session.World.IssueCastSkill(SeatId, hotbarSlot, targetX, targetZ);
    }

    public override void Loop()
    {
        if (_session is null)
            return;
        // The HUD cursor is copied into the match before the tick so that cursor-driven logic in
        // this tick sees the latest mouse position.
        _session.Match.Cursor = Cursor;
        _session.Tick();
        var snapshot = Snapshot;
        // Snapshots are stamped with engine time so the timeline can place them on the real-time
        // axis.
        if (snapshot is not null)
            Timeline.Publish(snapshot, Engine.ElapsedSeconds);
        RefreshTraps();

        // Result is set right after settling, so later frames skip this block and the pot is
        // settled once per match.
        if (Result is null && _session.IsFinished)
        {
            _settlement = _session.Match.Settle(_pot);
            Result = ToMatchEnded(
                _settlement,
                _session.Match.Waves.WavesCleared,
                Outcome,
                _session.World.BuildChallengerResults());
            Log.Info($"Match ended: {Outcome}, {_session.Match.Waves.WavesCleared} wave(s) cleared, " +
                     $"pot {_settlement.Pot} (balances={_settlement.Balances}).");
        }
    }

    /// Combat-core breakdown, joining challenger display names per award.
    internal static MatchEnded ToMatchEnded(
        PrizeBreakdown breakdown,
        int wavesCleared,
        MatchOutcome outcome,
        IReadOnlyList<ChallengerResult> results)
    {
        // The results are keyed by challenger id. ToDictionary throws if two results share an id.
        var bySeat = results.ToDictionary(result => result.ChallengerId);
        return new MatchEnded
        {
            Outcome = outcome.ToString(),
            WavesCleared = wavesCleared,
            Pot = breakdown.Pot,
            Awards = new List<AwardView>(breakdown.Awards.Select(award =>
            {
                // An award whose challenger has no result gets an empty display name and a null
                // user id. Both fields are looked up in the same dictionary.
                return new AwardView
                {
                    ChallengerId = award.ChallengerId,
                    Amount = award.Amount,
                    Reason = award.Reason,
                    DisplayName = bySeat.TryGetValue(award.ChallengerId, out var result)
                        ? result.DisplayName
                        : string.Empty,
                    TalnodorUserId = bySeat.TryGetValue(award.ChallengerId, out var account)
                        ? account.TalnodorUserId
                        : null
                };
            })),
            ReturnedToMaster = breakdown.ReturnedToMaster,
            Burned = breakdown.Burned
        };
    }

    /// Writes the end-of-match summary when telemetry is enabled, then
    /// disposes the monitor and the session.
    public void Shutdown()
    {
        // The summary is written only when telemetry is enabled and both the monitor and the
        // session still exist. Calling this a second time only repeats the null assignments.
        if (_monitor is not null && _session is not null && _telemetry.Enabled)
            _monitor.WriteSummary(
                _telemetry.ResolveDirectory(),
                _scenario,
                _seed,
                _session.World.BuildChallengerResults(),
                _settlement,
                _identity);
        // The monitor is released before the session it observes. After this, Loop returns early
        // and every command is ignored.
        _monitor?.Dispose();
        _monitor = null;
        _session?.Dispose();
        _session = null;
    }

    public override void Draw()
    {
    }

    void RefreshTraps()
    {
        // One list instance is reused across refreshes and handed to HudState by reference, so the
        // Traps seen by the HUD change in place on the next refresh.
        _traps.Clear();
        if (_session is null)
        {
            // Without a session, the HUD falls back to a default state, so budget, trap and
            // cooldown values read as their defaults.
            _visibleHud = new HudState();
            return;
        }
        foreach (var trap in _session.Match.Traps.Live)
        {
            _traps.Add(new TrapView
            {
                Id = trap.Id,
                Kind = trap.Kind,
                X = trap.X,
                Z = trap.Z,
                ArmedAtTick = trap.ArmedAtTick,
                ExpiresAtTick = trap.ExpiresAtTick,
                RadiusMeters = trap.RadiusMeters,
                Telegraph = trap.Telegraph
            });
        }
        // The live budget comes from the running triggers, while the maximum comes from the
        // scenario's fixed budgets.
        var state = new HudState
        {
            LiveBudget = _session.Match.Triggers.LiveBudget,
            LiveBudgetMax = _scenario.Budgets.LivePoints,
            MaxLiveTraps = _session.Match.Traps.MaxLiveTraps,
            PossessionCooldownTicks =
                _session.Match.Possession.CooldownRemaining(_session.CurrentTick),
            Traps = _traps
        };
        // The master sees the full state, and every other seat sees the challenger view of it.
        _visibleHud = IsMasterSeat
            ? state
            : HudVisibility.ForChallenger(state);
    }
}
