/*
 * Drives one match by wrapping a MatchSession as an engine game object. The constructor builds the
 * session, resolves the seat's class and reads the arena, then starts play at once or waits for
 * StartPractice when practice is interactive. Each Loop call advances the session only once it has
 * started and the practice flow allows a step. It then publishes the snapshot to the timeline,
 * rebuilds the HUD state and settles the pot exactly once when the match finishes. Verb methods
 * check the started flag, the session and the seat role, forward the action to the session and
 * store any refusal as localized text. Shutdown writes a telemetry summary and disposes
 * everything, after which every property falls back to its default.
 */
namespace Galtarex.Game;
using TalvoVia;
using BrileTec.Shared;
using BrileTec.Simulation.Entities;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using Talnodor.TopDown.Aldeto;
using Talnodor.TopDown.ElvoLin;

/// <summary>
/// One instance serves either the master seat or a challenger seat, and _seatPlan.IsMaster decides
/// which group of verbs has any effect.
/// </summary>
public sealed class MatchDirector : GameObject, IMatchView, IMasterVerbs, IChallengerVerbs
{
    /// <summary>
    /// Declared non-nullable but set to null after a failed start or after Shutdown, so every
    /// member checks it before use.
    /// </summary>
    private MatchSession _session;
    /// <summary>
    /// Created only in StartSession, so it stays null until the match has actually started.
    /// </summary>
    private MatchMonitor? _monitor;

    private readonly ScenarioDefinition _scenario;
    /// <summary>
    /// Either the override or the arena's RngSeed; it feeds MatchIdentity and the telemetry
    /// summary.
    /// </summary>
    private readonly ulong _seed;
    private MatchIdentity _identity;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly long _pot;
    private LocalSeatPlan _seatPlan;

    /// <summary>
    /// Assigned once in Loop when the session finishes; until then it is null and is passed to
    /// WriteSummary in that state.
    /// </summary>
    private PrizeBreakdown? _settlement;

    public LocalPracticeFlow Practice { get; }

    private string? _failure;
    /// <summary>
    /// Makes StartSession run at most once; every verb ignores input while it is false.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Reused buffer that RefreshTraps clears and refills; the master's HudState refers to this
    /// same list.
    /// </summary>
    private readonly List<TrapView> _traps = new();
    private HudState _visibleHud = new();
    private TransientMessage _lastRejection;

    /// <summary>
    /// Receives each new snapshot together with the presentation time it belongs to.
    /// </summary>
    public SnapshotTimeline Timeline { get; } = new(0.02f);

    public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;

    public IReadOnlyList<ArenaObstacle> Obstacles { get; private set; } = [];

    public MatchDirector(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexTelemetryConfig? telemetry = null,
        long pot = 1_000,
        GaltarexSocialConfig? social = null,
        LocalSeatPlan? seatPlan = null,
        GaltarexPilotsConfig? pilots = null,
        bool interactivePractice = false,
        bool guidedLearning = false) : base("")
    {
        Depth = -1000;
        _scenario = scenario;
        // For example, a null override with an arena RngSeed of 42 gives _seed 42, while an
        // override of 7 wins over the arena value.
        _seed = seedOverride ?? scenario.Arena.RngSeed;
        _telemetry = telemetry ?? new();
        _pot = pot;
        // Without a plan the local user sits at the master seat with no class chosen.
        _seatPlan = seatPlan ?? LocalSeatPlan.Create("master", null);
        Practice = new(interactivePractice, guidedLearning);

        try
        {
            // Only guided learning supplies a pacing policy, built from this seat's role and id;
            // otherwise null is passed.
            _session = MatchSession.Create(
                scenario, seedOverride, social, pilots,
                guidedLearning
                    ? MatchPacingPolicy.GuidedLocal(_seatPlan.IsMaster, _seatPlan.SeatId)
                    : null);
            // Must follow session creation because the class is checked against the simulation's
            // available classes.
            _seatPlan = _seatPlan.ResolveClass(_session.Simulation.AvailableClasses);

            _session.Match.Phases.MasterIsSeated = _seatPlan.IsMaster;
            _identity = MatchIdentity.Load(AppContext.BaseDirectory, _seed);
            Arena = _session.World.Arena;
            // The layout comes from a freshly built snapshot, and obstacles are limited to those
            // inside the arena geometry.
            ArenaLayout = _session.Simulation.BuildSnapshot().ArenaLayout;
            Obstacles = ArenaObstacles.Inside(ArenaLayout, Arena);
            // Interactive practice defers the start until StartPractice is called.
            if (!interactivePractice)
                StartSession();
            // Runs even before a start so the HUD budget and trap limits are filled in before the
            // first tick.
            RefreshTraps();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ScenarioFormatException)
        {
            // A structurally invalid scenario is reported rather than crashing
            // the mode.
            _failure = Loc.T("error.match.start");
            Log.Error($"Match failed to start: {ex.GetType().Name}: {ex.Message}");
            // _session may still be null if Create itself threw. Nulling both fields makes every
            // accessor report defaults while Failure carries the message.
            _monitor?.Dispose();
            _monitor = null;
            _session?.Dispose();
            _session = null!;
        }
    }

    public MatchSession? Session => _session;

    /// <summary>Latest simulation state; null when the match failed to start.</summary>
    public WorldStateSnapshot? Snapshot => _session?.Simulation.LastSnapshot;

    /// <summary>
    /// The practice flow turns engine elapsed time into the clock used for presentation, so pauses
    /// can hold it.
    /// </summary>
    public float PresentationSeconds => Practice.SampleClock(Engine.ElapsedSeconds);

    /// Starts practice.
    public bool StartPractice()
    {
        // Returns false when the match failed to build or the practice flow refuses to start.
        if (_session == null || !Practice.Start())
            return false;
        try
        {
            StartSession();

            // Publishing the first snapshot gives the timeline a frame before the first Loop tick.
            if (Snapshot is { } first)
                Timeline.Publish(first, Practice.PresentationSeconds);

            // Guided practice readies the local seat on its own.
            if (Practice.Guided)
                SetReady(true);

            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ScenarioFormatException)
        {
            _failure = Loc.T("error.match.start");
            Log.Error($"Match failed to start: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private void StartSession()
    {
        if (_started || _session == null)
            return;
        _started = true;
        // A challenger seat selects its resolved class right after the start; the master seat
        // selects none.
        _session.Start(_seatPlan.HumanSeats);
        if (!_seatPlan.IsMaster)
            _session.World.IssueSelectClass(_seatPlan.SeatId, _seatPlan.ClassId);

        // Monitoring attaches after the start, using the configured heartbeat interval.
        _monitor = MatchMonitor.For(_session, _telemetry.HeartbeatSeconds);
    }

    /// <summary>
    /// Zeroes the seat's steering or movement so a pause does not leave a unit moving, and cancels
    /// any palette drag.
    /// </summary>
    private void NeutralizeInput()
    {
        if (!_started || _session == null)
            return;

        if (IsMasterSeat)
            _session.Match.Possession.Steer(0f, 0f, _session.CurrentTick);
        else
            _session.World.IssueChallengerMove(SeatId, 0f, 0f, false, false);
        PaletteDragActive = false;
    }

    public void TogglePause()
    {
        // A paused practice resumes and returns. Otherwise input is neutralized only when the
        // pause request is accepted.
        if (Practice.Resume())
            return;
        if (Practice.RequestPause())
            NeutralizeInput();
    }

    public void HelpChanged(bool open)
    {
        Practice.HelpChanged(open);
        // Input is cleared only when opening help has left the practice flow waiting to pause.
        if (Practice.State == LocalPracticeState.PausePending)
            NeutralizeInput();
    }

    public ArenaLayout ArenaLayout { get; private set; }

    public int CurrentTick => _session?.CurrentTick ?? 0;

    public bool IsFinished => _session?.IsFinished ?? false;

    public int SeatId => _seatPlan.SeatId;

    public bool IsMasterSeat => _seatPlan.IsMaster;

    public MatchOutcome Outcome => _session?.Outcome ?? MatchOutcome.InProgress;

    public string? Failure => _failure;
    /// <summary>
    /// Backed by a TransientMessage; assigning null clears the refusal shown to the user.
    /// </summary>
    public string? LastRejection
    {
        get => _lastRejection.Value;
        set => _lastRejection.Set(value);
    }

    public (float X, float Z) Cursor { get; set; }

    public string ScenarioName => _scenario.Name;

    public string ScenarioId => _scenario.Id;

    public string ScenarioTheme => _scenario.Arena.Theme;

    /// <summary>
    /// -1 signals that no session exists.
    /// </summary>
    public int WaveIndex => _session?.Match.Waves.CurrentWaveIndex ?? -1;

    public int WaveCount => _scenario.Waves.Count;

    public string WaveStateText => _session?.Match.Phases.Phase.ToString() ?? string.Empty;

    public MatchPhase MatchPhase => _session?.Match.Phases.Phase ?? MatchPhase.Lobby;

    /// <summary>
    /// -1 when there is no session to ask.
    /// </summary>
    public int PhaseRemainingTicks
        => _session?.Match.Phases.PhaseRemainingTicks(_session.CurrentTick) ?? -1;

    public int PhaseTotalTicks => _session?.Match.Phases.PhaseTotalTicks ?? 0;

    /// Whole ticks of match World Time elapsed since the match began.
    public int MatchElapsedTicks
    {
        get
        {
            // A negative StartedAtTick means the match has not begun. Otherwise, a current tick of
            // 150 and a start at 100 give 50, clamped at 0.
            if (_session == null || _session.Match.StartedAtTick < 0)
                return 0;
            return Math.Max(0, _session.CurrentTick - _session.Match.StartedAtTick);
        }
    }

    public bool IsBossWave => _session?.Match.Phases.IsBossWave ?? false;

    public bool MasterReady => _session?.Match.Phases.MasterReady ?? false;

    public int ReadySeats => _session?.Match.Phases.ReadySeats ?? 0;

    public int ReadySeatsNeeded => _session?.Match.Phases.ReadySeatsNeeded ?? 0;

    /// <summary>
    /// Always -1 here.
    /// </summary>
    public int LobbyStartRemainingTicks => -1;

    /// <summary>
    /// HUD-derived values read _visibleHud, which RefreshTraps filters for challenger seats.
    /// </summary>
    public int LiveBudgetMax => _visibleHud.LiveBudgetMax;

    /// <summary>
    /// Palettes and their costs and radii are empty for challenger seats and when no session
    /// exists.
    /// </summary>
    public IReadOnlyList<string> SpawnPalette => IsMasterSeat && _session is not null
        ? [.. _session.Match.Triggers.SpawnPalette.Select(u => u.Key)]
        : [];

    public IReadOnlyList<string> TrapPalette => IsMasterSeat && _session is not null
        ? [.. _session.Match.Triggers.TrapPalette.Select(t => t.Kind)]
        : [];

    /// <summary>
    /// Costs are looked up by position, so entry i matches palette entry i.
    /// </summary>
    public IReadOnlyList<int> SpawnPaletteCosts => IsMasterSeat && _session is not null
        ? Enumerable.Range(0, _session.Match.Triggers.SpawnPalette.Count)
            .Select(_session.Match.Triggers.SpawnPaletteCost)
            .ToList()
        : [];

    public IReadOnlyList<int> TrapPaletteCosts => IsMasterSeat && _session is not null
        ? Enumerable.Range(0, _session.Match.Triggers.TrapPalette.Count)
            .Select(_session.Match.Triggers.TrapPaletteCost)
            .ToList()
        : [];

    public IReadOnlyList<float> TrapPaletteRadii => IsMasterSeat && _session is not null
        ? [.. _session.Match.Triggers.TrapPalette.Select(trap => trap.RadiusMeters)]
        : [];

    public MasterTool ActiveTool { get; set; }

    public int SelectedPaletteIndex { get; set; }

    public bool PaletteDragActive { get; set; }

    public float MasterTrayWidth { get; set; }

    public int MasterUnits => _session?.World.CountLiveMasterUnits() ?? 0;

    public int LiveChallengers => _session?.World.CountLiveChallengers() ?? 0;

    public int LiveBudget => _visibleHud.LiveBudget;

    public IReadOnlyList<TrapView> Traps => _visibleHud.Traps ?? [];

    public int MaxLiveTraps => _visibleHud.MaxLiveTraps;

    public int PossessedEntityId => _session?.Match.Possession.PossessedEntityId ?? 0;

    public int PossessionCooldownTicks => _visibleHud.PossessionCooldownTicks;

    public IReadOnlyList<string> CreatorSlots =>
        IsMasterSeat ? _session?.Match.Triggers.CreatorSlots ?? [] : [];

    public string? Banner => _session is null ? null : HudText.LatestReadable(_session.Match.Banners);

    public int LiveBossCreatureId => _session?.Match.Waves.LiveBossCreatureId ?? 0;

    /// <summary>
    /// Shows a radius only with the trap tool and a valid index. With three radii, index 2 returns
    /// the third radius and index 3 returns 0.
    /// </summary>
    public float TrapGhostRadius =>
        ActiveTool is MasterTool.Trap
        && SelectedPaletteIndex >= 0
        && SelectedPaletteIndex < TrapPaletteRadii.Count
            ? TrapPaletteRadii[SelectedPaletteIndex]
            : 0f;

    public string? StatusLine => null;

    public string SeatClassId => _seatPlan.ClassId;

    public MatchEnded? Result { get; private set; }

    /// Fires the creator trigger in a palette slot at the supplied cursor.
    public void FireTrigger(int slotIndex, float cursorX, float cursorZ)
    {
        // Callers that are not the master, or that act before the start, are ignored without any
        // refusal text.
        if (!_started || _session == null || !IsMasterSeat)
        {
            return;
        }

        // An out-of-range slot is refused with localized text before the match is touched.
        if (slotIndex < 0 || slotIndex >= _session.Match.Triggers.CreatorSlots.Count)
        {
            LastRejection = Loc.T("refusal.noSuchTrigger");
            return;
        }

        // FireCreatorTrigger takes no position, so the cursor reaches it through Match.Cursor,
        // which is set first.
        _session.Match.Cursor = (cursorX, cursorZ);
        TriggerRejection reject = _session.Match.FireCreatorTrigger(
            _session.Match.Triggers.CreatorSlots[slotIndex],
            _session.CurrentTick);
        // A successful action clears the previous refusal.
        LastRejection = reject == TriggerRejection.None ? null : HudText.Describe(reject);
    }

    public void SpawnUnit(int paletteIndex, float x, float z)
    {
        if (!_started || _session == null || !IsMasterSeat)
        {
            return;
        }

        // Checking the palette index and position is left to Match.SpawnUnit, which reports
        // problems as a rejection.
        TriggerRejection reject = _session.Match.SpawnUnit(
            paletteIndex, x, z, _session.CurrentTick);
        LastRejection = reject == TriggerRejection.None ? null : HudText.Describe(reject);
    }

    public void PlaceTrap(int paletteIndex, float x, float z)
    {
        if (!_started || _session == null || !IsMasterSeat)
        {
            return;
        }

        TriggerRejection reject = _session.Match.PlaceTrap(
            paletteIndex, x, z, _session.CurrentTick);
        LastRejection = reject == TriggerRejection.None ? null : HudText.Describe(reject);
    }

    public void SetReady(bool ready)
    {
        // Ready changes are also ignored once a result exists.
        if (!_started || _session == null || Result != null)
        {
            return;
        }

        // The master seat uses its own ready flag; a challenger readies by seat id.
        bool accepted = IsMasterSeat
            ? _session.Match.SetMasterReady(ready)
            : _session.Match.SetSeatReady(SeatId, ready);
        if (accepted)
        {
            LastRejection = null;
        }

        // Practice is told only about an accepted ready=true; an accepted un-ready does not notify
        // it.
        if (accepted && ready)
        {
            Practice.Ready();
        }

        if (!accepted)
        {
            LastRejection = Loc.T("refusal.nothingToReadyFor");
        }
    }

    public void Possess(int entityId)
    {
        if (!_started || _session == null || !IsMasterSeat)
        {
            return;
        }

        PossessionRejection reject = _session.Match.TryPossess(
            entityId, _session.CurrentTick);
        // The cooldown shown comes from the HUD state built at the last refresh, not from the
        // current tick.
        LastRejection = reject == PossessionRejection.None
            ? null
            : HudText.Describe(reject, PossessionCooldownTicks);
    }

    public void Release()
    {
        if (!_started || !IsMasterSeat)
        {
            return;
        }

        // The guard does not check _session, so the null-conditional call turns a missing session
        // into a no-op.
        _session?.Match.Possession.Release(_session.CurrentTick);
    }

    public void Steer(float directionX, float directionZ)
    {
        if (!_started || !IsMasterSeat)
        {
            return;
        }

        _session?.Match.Possession.Steer(
            directionX, directionZ, _session.CurrentTick);
    }

    public void AttackNow(int targetEntityId)
    {
        if (!_started || !IsMasterSeat)
        {
            return;
        }

        _session?.Match.Possession.AttackNow(
            targetEntityId, _session.CurrentTick);
    }

    public void SendChallengerInput(
        float moveX,
        float moveZ,
        ChallengerInputFlags flags,
        float attackX,
        float attackZ)
    {
        // Only challenger seats send movement.
        if (!_started || _session == null || IsMasterSeat)
        {
            return;
        }

        // Run and Reset become booleans on the move command. An attack is issued as a separate
        // command only when its flag is set.
        _session.World.IssueChallengerMove(
            SeatId,
            moveX,
            moveZ,
            flags.HasFlag(ChallengerInputFlags.Run),
            flags.HasFlag(ChallengerInputFlags.Reset));

        if (flags.HasFlag(ChallengerInputFlags.Attack))
        {
            _session.World.IssueChallengerAttack(SeatId, attackX, attackZ);
        }
    }

    public void SendCastSkill(int hotbarSlot, float targetX, float targetZ)
    {
        if (!_started || _session == null || IsMasterSeat)
        {
            return;
        }

        // Slots 0 to 4 are accepted; NaN or infinite targets are dropped silently.
        if (hotbarSlot < 0 || hotbarSlot >= 5
            || !float.IsFinite(targetX) || !float.IsFinite(targetZ))
        {
            return;
        }

        _session.World.IssueCastSkill(SeatId, hotbarSlot, targetX, targetZ);
    }

    public override void Loop()
    {
        // Nothing advances before the start, after Shutdown, or while practice is paused.
        if (_session == null || !_started || !Practice.CanStep)
            return;

        // The view's cursor is copied into the match before each tick.
        _session.Match.Cursor = Cursor;
        _session.Tick();

        if (Snapshot is { } presentedState)
            Timeline.Publish(presentedState, PresentationSeconds);
        RefreshTraps();
        // The practice flow sees the phase and finished state after each step so it can react.
        Practice.AfterTick(_session.Match.Phases.Phase, _session.IsFinished);

        // A non-null Result stops the pot from being settled again on later frames.
        if (Result == null && _session.IsFinished)
        {
            _settlement = _session.Match.Settle(_pot);
            Result = ToMatchEnded(
                _settlement,
                _session.Match.Waves.WavesCleared,
                Outcome,
                _session.World.BuildChallengerResults());
            Log.Info(
                $"Match ended: {Outcome}, {_session.Match.Waves.WavesCleared} wave(s) cleared, " +
                $"pot {_settlement.Pot} (balances={_settlement.Balances}).");
        }
    }

    /// <summary>
    /// Turns a prize breakdown into the result view and joins each award to its challenger result
    /// by ChallengerId. An award with no matching result gets an empty name and a null user id, and
    /// duplicate ChallengerIds make ToDictionary throw.
    /// </summary>
    internal static MatchEnded ToMatchEnded(
        PrizeBreakdown breakdown,
        int wavesCleared,
        MatchOutcome outcome,
        IReadOnlyList<ChallengerResult> results)
    {
        Dictionary<int, ChallengerResult> bySeat =
            results.ToDictionary(result => result.ChallengerId);

        return new MatchEnded
        {
            Outcome = outcome.ToString(),
            WavesCleared = wavesCleared,
            Pot = breakdown.Pot,
            Awards = [.. breakdown.Awards.Select(
                award => new AwardView
                {
                    ChallengerId = award.ChallengerId,
                    Amount = award.Amount,
                    Reason = award.Reason,
                    DisplayName = bySeat.TryGetValue(award.ChallengerId, out var result)
                        ? result.DisplayName
                        : string.Empty,
                    TalnodorUserId = bySeat.TryGetValue(award.ChallengerId, out result)
                        ? result.TalnodorUserId
                        : null,
                })],
            ReturnedToMaster = breakdown.ReturnedToMaster,
            Burned = breakdown.Burned,
        };
    }

    /// <summary>
    /// A summary is written only when the match started, the session is alive and telemetry is
    /// enabled, even if no settlement exists yet. A second call finds both fields null and does
    /// nothing.
    /// </summary>
    public void Shutdown()
    {
        if (_monitor != null && _session != null && _telemetry.Enabled)
        {
            _monitor.WriteSummary(
                _telemetry.ResolveDirectory(),
                _scenario,
                _seed,
                _session.World.BuildChallengerResults(),
                _settlement,
                _identity);
        }
        _monitor?.Dispose();
        _monitor = null;
        _session?.Dispose();
        _session = null;
    }

    public override void Draw()
    {
    }

    /// <summary>
    /// Rebuilds trap views and the HUD state from the session, or resets the HUD to defaults when
    /// no session exists.
    /// </summary>
    private void RefreshTraps()
    {
        _traps.Clear();
        if (_session == null)
        {
            _visibleHud = new HudState();
            return;
        }

        foreach (LiveTrap trap in _session.Match.Traps.Live)
            _traps.Add(new TrapView
            {
                Id = trap.Id,
                Kind = trap.Kind,
                X = trap.X,
                Z = trap.Z,
                ArmedAtTick = trap.ArmedAtTick,
                ExpiresAtTick = trap.ExpiresAtTick,
                RadiusMeters = trap.RadiusMeters,
                Telegraph = trap.Telegraph,
            });

        HudState truth = new()
        {
            LiveBudget = _session.Match.Triggers.LiveBudget,
            LiveBudgetMax = _scenario.Budgets.LivePoints,
            MaxLiveTraps = _session.Match.Traps.MaxLiveTraps,
            PossessionCooldownTicks = _session.Match.Possession.CooldownRemaining(_session.CurrentTick),
            Traps = _traps,
        };
        // The master sees the full state, while challengers get the version filtered by
        // HudVisibility.
        _visibleHud = IsMasterSeat ? truth : HudVisibility.ForChallenger(truth);
    }
}
