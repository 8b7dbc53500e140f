using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using TalvoVia;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The Galtarex authoritative match server: <see cref="MatchSession"/> behind the shared wire
/// from <c>Galtarex.Net</c>. The BrileTec connection server runs on its own
/// connection-handler threads (see its app-shell-api-manual, Connection threading rule), so every
/// piece of world state is owned by ONE thread — whichever calls <see cref="RunAsync"/> /
/// <see cref="RunTicks"/>. Socket reads only enqueue; the loop drains the dispatcher at the top of
/// each pass and performs all sends on that thread.
///
/// Lobby rule: a live match never waits. The world runs from StartMatch onwards regardless of
/// who is connected (solo is always valid); a human joining between snapshots receives the
/// current scenario + authoritative readout in their <see cref="JoinAccepted"/>.
///
/// Challengers never trigger. The server refuses any master verb arriving on a seat that has
/// not been granted the master role — protocol-level, not a greyed-out UI button.
/// </summary>
public sealed class MatchServer : IDisposable
{
    /// <summary>Process exit code when the match faulted — an internal error, not a game result.</summary>
    public const int FaultedExitCode = 5;

    /// <summary>
    /// Caps the gated challenger messages (ChallengerInput, CastSkill and Ping) a seat gets through
    /// per server pass; InputsThisTick is reset at the top of StepCore, so with 2 a third input in
    /// the same pass is counted in DroppedInputs instead of applied.
    /// </summary>
    private const int MaxInputsPerBatch = 2;

    private readonly ServeOptions _options;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly ScenarioDefinition _scenario;
    private readonly MatchSession _session;
    private readonly MatchMonitor _monitor;
    private readonly ServerPulse _pulse;
    private readonly long _silenceTimeoutTicks;
    private readonly long _handshakeTimeoutTicks;
    private readonly long _startDelayTicks;

    // A freshly connected socket is cheap to create and expensive to leave around — a half-open
    // TCP probe (a port scanner, a health check, a client that dies mid-handshake) holds a
    // PeerConnection, its buffers and a reader task indefinitely. Two timers bound that, in
    // ticks: a connection must complete its handshake promptly, and a joined seat that goes
    // silent is assumed gone. Both are measured in the same ticks as the match itself, so the
    // days-long-compute guarantee (docs/context/server-and-units.md, platform 6) holds here too.
    private readonly RoomSeatPlan? _plan;
    private readonly int _openSeats;
    private HashSet<Guid>? _authorizedPublicSeats;
    private long _publicFundedPot;
    private long _publicStartDeadlineTick;
    private readonly Dictionary<int, GaltarexVerifiedSeat> _publicParticipants = [];
    private readonly PublicMatchEvidence? _evidence;
    private RoomAnnouncer? _announcer;
    private TcpListener? _listener;
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly List<RemoteClient> _clients = [];
    private readonly List<(int SeatId, string Name, string? TalnodorUserId, string Kind)> _humanSeats = [];
    private readonly MatchClock _clock = new(GaltarexWireLimits.SimulationTickRate);
    private readonly MatchIdentity _identity;
    private PrizeBreakdown? _settlement;
    private bool _started;
    private bool _startRequested;
    private bool _endBroadcast;
    private long _startDeadlineTick;
    private int? _lastHudSignature;

    /// <summary>Seats that were hand over to a pilot — pushed in <see cref="MatchEnded"/> and the room announce.</summary>
    private readonly List<PilotedSeatView> _pilotedSeats = [];
    private PilotedSeatView[]? _pilotedSnapshot;

    /// <summary>End-of-match linger: long enough for the final snapshot and MatchEnded to clear the wire.</summary>
    private static readonly TimeSpan EndLinger = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ShortLinger = TimeSpan.FromMilliseconds(250);

    public MatchServer(
        ServeOptions options,
        ScenarioDefinition scenario,
        GaltarexTelemetryConfig? telemetry = null,
        GaltarexSocialConfig? social = null,
        GaltarexPilotsConfig? pilots = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(scenario);
        // A public match needs a loopback-only listener and a manual start, and it cannot be
        // bots-only, because the supervisor must approve the funded start and a bots-only match
        // would start before anyone is admitted.
        if (options.PublicAdmission is not null && !(options.LoopbackOnly && options.ManualStart && !options.BotsOnly))
            throw new InvalidOperationException("Public matches require a private listener and supervisor-controlled start.");
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _plan = options.SeatPlan;
        if (_plan is not null)
        {
            // The plan's seats ARE the challenger slots: shrink the slot count to the plan's seat
            // count and turn the bot pool on, so a vacant or departing seat still has a fighter in
            // it. A plan naming more seats than the scenario has slots is a configuration error.
            if (_plan.Seats.Count > scenario.Challengers.Slots)
                throw new InvalidOperationException(
                    $"The seat plan names {_plan.Seats.Count} seat(s) but scenario '{scenario.Name}' has {scenario.Challengers.Slots} challenger slot(s) — shorten the plan or pick a bigger scenario.");
            // Runs after the slot check, so ApplySeatPlan only gets a plan whose seat count is no
            // larger than the scenario's challenger slots.
            scenario = ApplySeatPlan(scenario, _plan);
        }

        _scenario = scenario;
        // Open seats are the plan's human seats when a plan is set, or else every challenger slot;
        // JoinGate and the lobby readout count against this number.
        _openSeats = _plan?.OpenSeatCount ?? scenario.Challengers.Slots;
        _session = MatchSession.Create(scenario, options.Seed, social, pilots);
        _monitor = MatchMonitor.For(_session, options.HeartbeatSeconds, _clock);
        _pulse = new ServerPulse(options.HeartbeatSeconds);
        // The identity is keyed on the explicit seed when one is given, or else on the scenario's
        // authored arena seed, which is the same fallback the evidence header and the run summary
        // use.
        _identity = MatchIdentity.Load(AppContext.BaseDirectory, options.Seed ?? scenario.Arena.RngSeed);

        // The timeouts are turned into simulation ticks once at construction, so the sweep
        // compares tick counts against ServerTick and never reads the wall clock.
        _silenceTimeoutTicks = MatchClock.SecondsToTicks((float)options.SilenceTimeoutSeconds, GaltarexWireLimits.SimulationTickRate);
        _handshakeTimeoutTicks = MatchClock.SecondsToTicks((float)options.HandshakeTimeoutSeconds, GaltarexWireLimits.SimulationTickRate);
        _startDelayTicks = MatchClock.SecondsToTicks((float)options.StartDelaySeconds, GaltarexWireLimits.SimulationTickRate);
        if (options.PublicBootstrap is { EvidenceDirectory: not null } publicBootstrap)
        {
            _evidence = new PublicMatchEvidence(publicBootstrap.EvidenceDirectory, new
            {
                environment = publicBootstrap.Environment,
                roomId = publicBootstrap.RoomId,
                release = publicBootstrap.Release,
                scenarioHash = publicBootstrap.ScenarioHash,
                seed = options.Seed ?? scenario.Arena.RngSeed,
                seatPlan = options.SeatPlan?.ToString(),
                social = social ?? new GaltarexSocialConfig(),
                pilots = pilots ?? new GaltarexPilotsConfig(),
            });
            // Every queued simulation command is recorded with its concrete runtime type, so the
            // evidence log can rebuild the body through the same JSON options the public room
            // control uses.
            _session.Simulation.CommandEnqueued += command => _evidence.Record("command", ServerTick, new { kind = command.GetType().FullName, body = System.Text.Json.JsonSerializer.SerializeToElement(command, command.GetType(), PublicRoomControl.Json) });
            // State hashes are written as 16-digit hex, the same format used for the final hash in
            // PublicMatchResult, so the two can be compared directly.
            _session.Simulation.StateHashGenerated += (tick, hash) => _evidence.Record("stateHash", ServerTick, new { tick, hash = hash.ToString("x16") });
        }

    }

    /// <summary>
    /// Promote the scenario's bot pool to cover the plan's bot seats, in seat order: when the
    /// plan has three bot seats each naming a class, those are the three bot seats' loadouts.
    /// An unnamed class or difficulty on a bot seat takes the scenario's pilot defaults, so this
    /// is a straight fill.
    /// </summary>
    private static ScenarioDefinition ApplySeatPlan(ScenarioDefinition scenario, RoomSeatPlan plan)
    {
        var pilots = scenario.Challengers.BotPilots ?? new ScenarioBotPilots();
        var defaults = pilots.Defaults;
        var seats = new ScenarioBotPilotSeat[plan.Seats.Count];
        // Bot seats are written starting at the open-seat count, so slots 0..OpenSeatCount-1 stay
        // empty for humans. For example, a plan with 2 open and 3 bot seats fills indices 2, 3 and
        // 4 of a 5-slot array.
        var index = plan.OpenSeatCount;
        foreach (var seat in plan.Seats)
        {
            // The loop skips human seats, so every bot seat in the plan claims the next index in
            // plan order, whatever position it holds among the human seats.
            if (seat.Kind != SeatIntentKind.Bot) continue;
            seats[index++] = new ScenarioBotPilotSeat
            {
                ClassId = seat.ClassId ?? defaults.ClassId,
                Difficulty = seat.Difficulty ?? defaults.Difficulty,
            };
        }

        return scenario with
        {
            Challengers = scenario.Challengers with
            {
                Slots = plan.Seats.Count,
                FillWithBots = true,
                BotPilots = pilots with { Seats = seats },
            },
        };
    }

    /// <summary>Port actually bound — resolved after <see cref="Start"/> when asked for port 0.</summary>
    public int BoundPort { get; private set; }

    public long ServerTick { get; private set; }

    public MatchOutcome Outcome => _session.Outcome;

    public bool MatchStarted => _started;

    public void AuthorizePublicStart(IReadOnlyList<Guid> fundedHumanSeats, long fundedPot)
    {
        ArgumentNullException.ThrowIfNull(fundedHumanSeats);
        // The authorization is rejected unless the server is in public-admission mode, the pot is
        // between 0 and 1400, there are 1 to 5 seat ids, and every id is non-empty and unique.
        if (_options.PublicAdmission is null || fundedPot < 0 ||
            fundedPot > 1400 || fundedHumanSeats.Count is < 1 or > 5 ||
            fundedHumanSeats.Any(id => id == Guid.Empty) || fundedHumanSeats.Distinct().Count() != fundedHumanSeats.Count)
            throw new ArgumentException("Invalid public start authorization.", nameof(fundedHumanSeats));
        // The set is copied on the caller's thread, so later changes to the caller's list cannot
        // reach the pump thread.
        var seats = fundedHumanSeats.ToHashSet();
        // This runs on the pump thread. The first authorization wins, and any authorization
        // arriving after the start is ignored.
        _dispatcher.Post(() =>
        {
            if (_started || _authorizedPublicSeats is not null)
                return;
            _authorizedPublicSeats = seats;
            _publicFundedPot = fundedPot;
            // The funded participants get a fixed window of ticks to finish joining.
            _publicStartDeadlineTick = ServerTick + 1500;
            _evidence?.Record("startAuthorized", ServerTick, new { seats, fundedPot });
        });
    }

    /// <summary>Connected sockets. Owned by the pump thread — read from it (or between runs) only.</summary>
    public IReadOnlyList<RemoteClient> Clients => _clients;

    public int PilotCommandsIssued => _session.PilotCommandsIssued;

    /// <summary>Seats handed to a pilot this match, in hand-off order.</summary>
    public IReadOnlyList<PilotedSeatView> PilotedSeats => _pilotedSeats;

    /// <summary>Bind and start accepting — does not run the match clock (that's <see cref="RunAsync"/>).</summary>
    public void Start()
    {
        // Calling this again is harmless: a second call returns at once, which lets RunAsync and
        // RunTicks both call Start.
        if (_listener is not null) return;
        _listener = new TcpListener(_options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any, _options.Port);
        _listener.Start();
        // Read back from the bound endpoint, so a requested port of 0 reports the port the OS
        // actually picked.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs on the thread pool. It only builds connections and posts the
        // seating decision to the dispatcher.
        _ = Task.Run(AcceptLoopAsync);
        Console.WriteLine(
            $"SERVE listening port={BoundPort} scenario={_scenario.Name} " +
            $"(id={_scenario.Id} rev={_scenario.Revision}) seed={_options.Seed?.ToString() ?? "authored"} " +
            $"snapshotEvery={_options.SnapshotIntervalTicks} wire=v{GaltarexWireLimits.ProtocolVersion} " +
            $"simCore={MatchSimulation.SimCoreToken[..8]}…");
        Console.WriteLine(
            $"SERVE join with: Galtarex.Game --join <this-host>:{BoundPort} --role master");
        if (_plan is not null)
            Console.WriteLine(
                $"SERVE seats: {_plan} ({_plan.OpenSeatCount} open, {_plan.BotSeatCount} bot)");
        Console.WriteLine(_options.PublicAdmission is not null
            ? "SERVE public lobby: verified platform admission and supervisor-approved funding are required."
            : _options.BotsOnly
            ? "SERVE bots-only: the match starts immediately, so joins will be refused with MATCH_STARTED."
            : _options.ManualStart
            ? "SERVE lobby: manual start — the match begins when the Master sends StartMatch. No authentication — LAN/self-host only (no real gold)."
            : $"SERVE lobby: waiting for the Master, then {_options.WaitChallengers} challenger(s) " +
                $"or {_options.StartDelaySeconds:0.#}s. No authentication — LAN/self-host only (no real gold).");

        // Announce only once the seats are open — the hub must never offer a room that will
        // refuse a join, and a join refused with MATCH_STARTED is a race no player can see coming.
        if (_options.AnnounceHost is { } host)
        {
            _announcer = new RoomAnnouncer(host, _options.AnnouncePort, _dispatcher);
            Console.WriteLine(
                $"SERVE room={_options.RoomId} announcing to {host}:{_options.AnnouncePort}");
            // This first announce happens after the listener is bound and BoundPort is known, so
            // the room is never announced with port 0.
            AnnounceStatus();
        }
    }

    /// <summary>
    /// Drive the match on this thread at the simulation rate until it ends or we're cancelled.
    /// Exit code mirrors the local harness: 0 escaped, 3 died, 4 cancelled, 5 faulted.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        Start();

        // The timer only paces the loop. How far the simulation advances comes from the stopwatch
        // gap through MatchClock, so a late tick catches up rather than slowing the match.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / GaltarexWireLimits.SimulationTickRate));
        var stopwatch = Stopwatch.StartNew();
        var lastSeconds = 0.0;
        DateTime? lingerUntil = null;
        var exitAfterReached = false;
        var faulted = false;

        while (true)
        {
            try
            {
                // False means the timer was disposed. Cancellation comes as an exception and is
                // handled below.
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException)
            {
                AbortMatch("server shutting down");
                // The ??= keeps any linger deadline already running; otherwise it gives a short
                // 250 ms so the ABORT notice can still go out.
                await DrainUntilAsync(lingerUntil ??= DateTime.UtcNow + ShortLinger).ConfigureAwait(false);
                break;
            }

            var now = stopwatch.Elapsed.TotalSeconds;
            try
            {
                Step(_clock.Advance((float)(now - lastSeconds)));
            }
            catch (Exception ex)
            {
                // One exception from the match core must not leave a live server pretending
                // the match is still running: the clock stops here, seats get a reason, and a
                // supervisor sees faulted rather than Serving.
                faulted = true;
                LoggingBootstrap.Error($"the match tick failed: {ex}");
                AbortMatch($"the match failed: {ex.GetType().Name} — {ex.Message}");
                // A fault lingers the full five seconds, so the ABORT notice and MatchEnded have
                // time to drain before the sockets close.
                await DrainUntilAsync(lingerUntil ??= DateTime.UtcNow + EndLinger).ConfigureAwait(false);
                break;
            }
            // Updated only after a successful Step, so the next delta measures from the last tick
            // that was applied.
            lastSeconds = now;

            // ExitAfterTicks of 0 or less turns this cap off. Once the session has finished, the
            // cap is not checked again.
            if (!_session.IsFinished && _options.ExitAfterTicks > 0 && ServerTick >= _options.ExitAfterTicks)
            {
                exitAfterReached = true;
                AbortMatch("exit-after-ticks reached");
            }

            if (_session.IsFinished || exitAfterReached)
            {
                // The linger deadline is set once, on the first finished pass. The loop keeps
                // stepping until it passes, so queued frames and drops keep draining.
                lingerUntil ??= DateTime.UtcNow + (exitAfterReached ? ShortLinger : EndLinger);
                if (DateTime.UtcNow >= lingerUntil) break;
            }
        }

        WriteRunSummary();
        Shutdown();
        if (faulted) return FaultedExitCode;
        // The exit-after cap counts as success (0) whatever the aborted outcome is. Any outcome
        // other than escaped or died, including an abort, maps to 4.
        return exitAfterReached ? 0 : Outcome switch
        {
            MatchOutcome.Escaped => 0,
            MatchOutcome.Died => 3,
            _ => 4,
        };
    }

    private async Task DrainUntilAsync(DateTime until)
    {
        // A failed run must still tell its seats why — so queued drops (the ABORT among them)
        // reach the disconnect path before the socket closes and the process exits.
        while (DateTime.UtcNow < until)
        {
            _dispatcher.Drain();
            // Polls every 10 ms so drops posted by connection threads during the drain are still
            // run on this thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
        }

        // A last drain after the deadline picks up anything posted during the final delay.
        _dispatcher.Drain();
    }

    /// <summary>Write the telemetry summary record — one line per run, best effort.</summary>
    private void WriteRunSummary()
    {
        if (!_telemetry.Enabled) return;
        var joined = _clients.Count(c => c.Phase == ClientPhase.Joined);
        var path = _monitor.WriteSummary(
            _telemetry.ResolveDirectory(),
            _scenario,
            _options.Seed ?? _scenario.Arena.RngSeed,
            _session.World.BuildChallengerResults(),
            _settlement,
            _identity,
            _pulse.Snapshot(_clients.Count, joined, 0, _clock.TicksDropped));
        if (path is not null) Console.WriteLine($"  SUMMARY {path}");
    }

    /// <summary>
    /// Run a fixed number of ticks synchronously — the deterministic test driver
    /// (join-then-step). Production uses <see cref="RunAsync"/>.
    /// </summary>
    public void RunTicks(int ticks)
    {
        Start();
        // Each pass steps exactly one tick, so test runs do not depend on wall-clock time.
        for (var i = 0; i < ticks; i++) Step(1);
    }

    public void AbortMatch(string reason)
    {
        // Aborting a session that is already finished does nothing, so no second ABORT notice or
        // settlement is sent.
        if (_session.IsFinished) return;
        if (TryEncodeJson(WireOpcode.ServerNotice, new ServerNotice { Code = "ABORT", Message = reason }, out var abortFrame))
            Broadcast(abortFrame);
        _session.Abort();
        BroadcastEndOnce();
    }

    public void Dispose()
    {
        // The sockets and listener are closed first, then the monitor, evidence and session they
        // report into.
        Shutdown();
        _monitor.Dispose();
        _evidence?.Dispose();
        _session.Dispose();
    }

    // --- tick step: drain ingress, advance the match, emit ticks/snapshots/finish -----------------

    private void Step(int ticks)
    {
        var started = Stopwatch.GetTimestamp();
        StepCore(ticks, out var snapshotFramesSent, out var dispatched);
        _pulse.RecordPass(Stopwatch.GetTimestamp() - started, snapshotFramesSent, dispatched);

        var joined = 0;
        var deepest = 0;
        foreach (var client in _clients)
        {
            if (client.Phase == ClientPhase.Joined) joined++;
            var q = client.Connection.QueuedFrames;
            if (q > deepest) deepest = q;
        }

        _pulse.MaybeBeat(ServerTick, _clients.Count, joined, deepest, _clock.TicksDropped);
    }

    private void StepCore(int ticks, out int stepped, out int dispatched)
    {
        stepped = 0;
        // At least one tick always passes, even when the clock reports 0, so the lobby timers and
        // the sweep still move forward.
        ServerTick += Math.Max(1, ticks);

        // Per-tick flood cap resets per seat (web platform.md, limits A/B/C analogue).
        foreach (var client in _clients) client.InputsThisTick = 0;
        // Posted work (accepts, frames, drops, authorizations) is drained after the per-seat cap
        // resets, so frames queued since the last pass are counted against this pass's cap.
        dispatched = _dispatcher.Drain();
        // The start is checked after the drain, so a StartMatch or join that arrived this pass can
        // start the match in the same pass.
        TryStartMatch();

        // Refresh the room announcement periodically on the pump thread, so the hub's view
        // does not go stale between player actions.
        if (_announcer is not null && ServerTick % 250 == 0)
            AnnounceStatus();

        if (!_started || _session.IsFinished)
        {
            // The lobby breathes: re-send the status readout whenever it changes (a seat joins,
            // a challenger picks a class) so the screens stay live.
            BroadcastHud(onlyIfChanged: true);
            // Timeouts are still enforced in the lobby and after the finish, so stalled
            // connections are dropped even while no simulation runs.
            DropStaleClients();
            return;
        }

        // Catch-up ticks are applied one at a time, so snapshot and HUD cadence is checked on
        // every simulated tick, and the loop stops at the tick where the match ends.
        for (var i = 0; i < ticks && !_session.IsFinished; i++)
        {
            _session.Tick(1);
            stepped++;
            if (_session.CurrentTick % _options.SnapshotIntervalTicks == 0) BroadcastSnapshot();
            // Every tenth tick the HUD is sent unconditionally; on other ticks it goes out only
            // when its signature changed.
            BroadcastHud(onlyIfChanged: _session.CurrentTick % HudEveryTicks != 0);
        }

        if (_session.IsFinished) BroadcastEndOnce();
        DropStaleClients();
    }

    /// <summary>How often the HUD is refreshed unconditionally while the match runs — 5 Hz, rare and cheap.</summary>
    private const int HudEveryTicks = 10;

    /// <summary>
    /// How often the room is re-announced while waiting for seats, in simulation ticks (5s). Plus
    /// every match-relevant event, which calls <see cref="AnnounceStatus"/> directly.
    /// </summary>
    private const int AnnounceEveryTicks = 250;

    private void TryStartMatch()
    {
        if (_started) return;

        var now = ServerTick;
        if (_options.PublicAdmission is not null)
        {
            // A deadline of 0 means no authorization has arrived yet, so there is nothing to
            // enforce.
            if (_publicStartDeadlineTick != 0 && now >= _publicStartDeadlineTick)
            {
                AbortMatch("funded participants did not finish joining before the start deadline");
                return;
            }
            // Only joined clients that passed admission count. The start waits until that set is
            // exactly the funded set, with no seat missing or extra.
            var joined = _clients.Where(client => client.Phase == ClientPhase.Joined && client.VerifiedSeat is not null)
                .Select(client => client.VerifiedSeat!.SeatId).ToHashSet();
            if (_authorizedPublicSeats is null || !_authorizedPublicSeats.SetEquals(joined)) return;
            // A fully joined funded roster stands in for the Master's StartMatch, which is refused
            // in public mode.
            _startRequested = true;
        }
        var haveMaster = _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster);
        if (!_options.BotsOnly)
        {
            // The lobby waits for a Master, then for enough challengers or the start delay,
            // unless the start was requested explicitly.
            if (!haveMaster)
                return;
            if (_options.ManualStart)
            {
                // A headed Master client starts the match with an explicit StartMatch verb.
                if (!_startRequested) return;
            }
            else if (!_startRequested)
            {
                var enoughChallengers = _humanSeats.Count >= _options.WaitChallengers;
                // A deadline of 0 means no Master has opened the countdown, so the delay alone
                // cannot start the match.
                var startDelayPassed = _startDeadlineTick != 0 && now >= _startDeadlineTick;
                if (!enoughChallengers && !startDelayPassed) return;
            }
        }
        _started = true;
        // Seats are created from the lobby roster at this point. Humans who join after this get
        // the late-join path.
        _session.Start(_humanSeats);
        // Humans that arrived in the lobby get their chosen classes now that seats exist.
        foreach (var c in _clients)
            if (c.Phase == ClientPhase.Joined && !c.IsMaster && c.ClassId.Length > 0)
                _session.World.IssueSelectClass(c.SeatId, c.ClassId);
        Console.WriteLine($"START tick={_session.CurrentTick} humans={_humanSeats.Count} " +
                          $"seats={_session.World.Seats.Count}");
        BroadcastHud(onlyIfChanged: false);
        AnnounceStatus();
    }

    // --- shutdown --------------------------------------------------------------------------------

    private void Shutdown()
    {
        _announcer?.Dispose();
        _announcer = null;
        // Iterates over a copy, because closing a connection can change the client list.
        foreach (var client in _clients.ToList())
            client.Connection.CloseAfterFlush();
        // Flush the last pending Sends published by the threads above (the lobby-full notice, the
        // queued drops). Without it they would sit in the dispatcher queue and be lost when the
        // process exits.
        _dispatcher.Drain();
        // The listener stops last, which ends the accept loop through its SocketException or
        // ObjectDisposedException path.
        _listener?.Stop();
        _listener = null;
    }

    // --- accept + per-client framing (connection-handler threads → main-thread dispatcher) -------

    private async Task AcceptLoopAsync()
    {
        var listener = _listener;
        if (listener is null) return;
        while (true)
        {
            TcpClient accepted;
            try
            {
                // Runs off the pump thread. It touches only the listener and never touches
                // _clients directly.
                accepted = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                break;
            }

            var connection = new PeerConnection(accepted, _dispatcher);
            var client = new RemoteClient(connection);
            // Tag links a connection back to its client. OnFrame and OnClosed ignore any
            // connection whose Tag is not a RemoteClient.
            connection.Tag = client;
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            // The capacity check and the add both run on the pump thread, so the count cannot race
            // with other accepts or closes.
            _dispatcher.Post(() =>
            {
                if (_clients.Count >= _options.MaxClients)
                {
                    // Refuse, don't accept-then-starve: a full table is a product state, not a hang.
                    LoggingBootstrap.Warn($"refusing {connection.RemoteAddress}: {_options.MaxClients} connection slot(s) already in use");
                    // A refused client never enters _clients, and OnFrame ignores its frames until
                    // the socket closes.
                    client.Phase = ClientPhase.Refused;
                    connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.ServerNotice,
                        new ServerNotice { Code = "LOBBY_FULL", Message = $"the server is full ({_options.MaxClients} connections)" }));
                    connection.CloseAfterFlush();
                    return;
                }

                // The handshake timer starts when the client is seated on the pump thread, not
                // when the TCP accept happened.
                client.ConnectedAtTick = ServerTick;
                client.LastSeenTick = ServerTick;
                _clients.Add(client);
                LoggingBootstrap.Debug($"accepted {connection.RemoteAddress} ({_clients.Count}/{_options.MaxClients})");
            });
            // Reading starts only after the post is queued, so the seating decision is queued
            // before any of this connection's frames.
            connection.Start();
        }
    }

    private void OnClosed(PeerConnection connection)
    {
        if (connection.Tag is not RemoteClient client) return;
        // A connection that was refused or already removed is not counted twice.
        if (!_clients.Remove(client)) return;
        _pulse.RecordDrop(connection.CloseReason);
        if (client.VerifiedSeat is { } verifiedSeat)
            _evidence?.Record("disconnect", ServerTick, new { verifiedSeat.SeatId, reason = connection.CloseReason });

        if (connection.CloseReason == PeerCloseReason.OutboundOverflow)
        {
            // The one drop a server can prevent: a seat that could not read what it was sent.
            // Say so and show the numbers.
            LoggingBootstrap.Warn($"drop {Describe(client)}: could not keep up — the outbound queue filled " +
                          $"({connection.PeakQueuedFrames}/{PeerConnection.OutboundQueueCapacity} frames at its deepest, " +
                          $"{connection.FramesSent} sent)");
        }

        if (client.Phase == ClientPhase.Joined)
        {
            Console.WriteLine($"LEAVE {client.Role} '{client.DisplayName}' seat={client.SeatId} ({connection.RemoteAddress})");
            if (client.DroppedInputs > 0)
                LoggingBootstrap.Debug($"seat {client.SeatId} had {client.DroppedInputs} input(s) dropped by the flood cap");

            if (!_started && !client.IsMaster)
            {
                // Leaving the lobby frees the seat for the next join.
                _humanSeats.RemoveAll(x => x.SeatId == client.SeatId);
            }
            else if (_started && !client.IsMaster)
            {
                // The seat stays on the board and forfeits its share; a pilot may take it over.
                _session.World.MarkSeatDeparted(client.SeatId);
                var handed = _session.TryHandSeatToPilot(client.SeatId, client.ClassId, out var pilotDifficulty);
                Console.WriteLine(handed
                    ? $"DEPART seat={client.SeatId} '{client.DisplayName}' — a pilot takes the seat " +
                      $"({client.ClassId}, tick {_session.CurrentTick}); their share stays forfeit"
                    : $"DEPART seat={client.SeatId} '{client.DisplayName}' " +
                      "— the run continues without them and their share is forfeit");
                if (handed)
                {
                    _pilotedSeats.Add(new PilotedSeatView
                    {
                        SeatId = client.SeatId, Name = client.DisplayName, ClassId = client.ClassId, Difficulty = pilotDifficulty!, SinceTick = _session.CurrentTick,
                    });
                    // Settled results are republished as a new array, so a HUD or MatchEnded built
                    // earlier keeps the list it already had.
                    _pilotedSnapshot = _pilotedSeats.ToArray();
                }
            }

            if (!_started && client.IsMaster)
            {
                // The Master left before the match started. Reset the lobby start clock so the next master
                // gets the full window — otherwise a headed client that reconnects later finds the
                // deadline already past.
                _startDeadlineTick = 0;
                // Clearing the request means a returning Master has to send StartMatch again.
                _startRequested = false;
                LoggingBootstrap.Info("the master left before the start; the lobby is waiting again");
            }

            // Runs whether or not the match started, so the phase logic never treats an absent
            // Master as seated.
            if (client.IsMaster) _session.Match.Phases.MasterIsSeated = false;
            AnnounceStatus();
        }
        else
        {
            LoggingBootstrap.Debug($"{connection.RemoteAddress} disconnected during {client.Phase}");
        }
    }

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (connection.Tag is not RemoteClient client) return;
        if (client.Phase == ClientPhase.Refused) return;
        // Any frame, valid or not, refreshes the silence timer, because it proves the peer is
        // alive.
        client.LastSeenTick = ServerTick;
        // In public mode the first frame must be an admission proof ('A'). A seat or user already
        // held by another connection gets the newcomer dropped, not the seat holder.
        if (_options.PublicAdmission is { } admission && client.VerifiedSeat is null)
        {
            var verified = frame.Code == 'A'
                ? admission.Redeem(WireProtocol.ReadObjectFrame<PublicAdmissionProof>(in frame)) : null;
            if (verified is null || _clients.Any(other => other != client && other.VerifiedSeat is { } existing &&
                (existing.SeatId == verified.SeatId || existing.UserId == verified.UserId)))
            {
                Drop(client, "public admission refused");
                return;
            }
            client.VerifiedSeat = verified;
            _evidence?.Record("admission", ServerTick, verified);
            // The admission frame is used up here and never reaches the hello handler.
            return;
        }
        // Inputs are recorded only for admitted seats and only within the size bounds, so one
        // oversized frame cannot bloat the evidence log.
        if (client.VerifiedSeat is { } seat && frame.Payload.Length <= 65537 && (frame.Text?.Length ?? 0) <= 65536)
            _evidence?.Record("input", ServerTick, new { seat.SeatId, frame.Code, frame.Type, frame.Text, frame.Payload });
        switch (client.Phase)
        {
            case ClientPhase.AwaitingHello:
                HandleHello(client, in frame);
                break;

            case ClientPhase.AwaitingJoin:
                if (!WireProtocol.TryReadEnvelope(in frame, out var joinOpcode, out var joinBody))
                {
                    Drop(client, $"expected a JoinRequest envelope, got a '{frame.Code}' {frame.Type} frame");
                    break;
                }

                if (joinOpcode != WireOpcode.JoinRequest)
                {
                    Drop(client, $"expected JoinRequest, got {joinOpcode}");
                    break;
                }

                HandleJoin(client, joinBody);
                break;

            case ClientPhase.Joined:
                if (!WireProtocol.TryReadEnvelope(in frame, out var opcode, out var body))
                {
                    Drop(client, $"expected a match envelope, got a '{frame.Code}' {frame.Type} frame");
                    break;
                }

                HandleMatchMessage(client, opcode, body);
                break;
        }
    }

    private void HandleHello(RemoteClient client, in Frame frame)
    {
        var hello = frame.Code is 'H' ? WireProtocol.ReadObjectFrame<ClientHello>(in frame) : null;
        if (hello is null)
        {
            Drop(client, $"expected a 'H' ClientHello object frame, " +
                         $"got a '{frame.Code}' {frame.Type} frame");
            return;
        }

        var wireOk = hello.WireVersion == GaltarexWireLimits.ProtocolVersion;
        // ServerHello is sent even when the version is wrong, so the client learns which version
        // the server speaks before the socket closes.
        client.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = wireOk,
            Reason = wireOk ? null : $"server speaks wire version {GaltarexWireLimits.ProtocolVersion}",
            WireVersion = GaltarexWireLimits.ProtocolVersion,
            SimCoreToken = MatchSimulation.SimCoreToken,
            SimCoreVersion = MatchSimulation.SimCoreVersion,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ServerKind = "match",
        }));
        if (!wireOk)
        {
            client.Connection.CloseAfterFlush();
            return;
        }

        // The phase only moves forward here. A second hello arriving in AwaitingJoin is dropped as
        // a non-JoinRequest frame.
        client.Phase = ClientPhase.AwaitingJoin;
    }

    private void HandleJoin(RemoteClient client, ReadOnlyMemory<byte> body)
    {
        var request = WireProtocol.ReadJson<JoinRequest>(body);
        if (request is null)
        {
            Drop(client, "JoinRequest body is not valid JSON");
            return;
        }

        if (client.VerifiedSeat is { } verified)
        {
            // A signed Talnodor identity replaces every other self-claim. Unsigned local-host
            // identities remain compatible for keyboard mode, but cannot pass this gate.
            if (request.Role != verified.Role || (!string.IsNullOrEmpty(request.TalnodorUserId) && request.TalnodorUserId != verified.UserId))
            {
                Drop(client, "claimed identity does not match public admission");
                return;
            }
            // After the checks, the admitted display name and user id replace whatever the client
            // claimed.
            request = request with { DisplayName = verified.DisplayName, TalnodorUserId = verified.UserId, IdentityKind = "user" };
        }

        var compat = JoinGate.Evaluate(request, new ServerIdentity(
            GaltarexWireLimits.ProtocolVersion, MatchSimulation.SimCoreToken,
            _scenario.Id, _scenario.Revision, _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster),
            _started, _openSeats - _humanSeats.Count, _session.Simulation.AvailableClasses));
        if (compat.Issues.Count > 0)
        {
            // The typed gate, not the wire refusal: name what disagreed and how to fix it.
            if (TryEncodeJson(WireOpcode.JoinRejected, compat, out var rejection))
                client.Connection.Send(rejection);
            client.Connection.CloseAfterFlush();
            return;
        }
        client.Phase = ClientPhase.Joined;
        client.Role = request.Role;
        client.DisplayName = SeatIdentity.NormalizeDisplayName(request.DisplayName, request.Role);
        client.Identity = client.VerifiedSeat is { } granted
            ? new NormalizedIdentity("user", granted.UserId)
            : SeatIdentity.Normalize(request);
        if (client.IsMaster)
        {
            client.SeatId = 0;
            // Only the first Master to sit opens the countdown. The deadline is reset when the
            // Master leaves before the start.
            if (_startDeadlineTick == 0) _startDeadlineTick = ServerTick + _startDelayTicks;
            _session.Match.Phases.MasterIsSeated = true;
        }
        else
        {
            // Human seats take the lowest free number from 1 up; 0 is reserved for the Master.
            client.SeatId = NextFreeSeatId();
            // The loadout named at the door, resolved against the classes this match offers.
            client.ClassId = ClassCatalog.Resolve(request.Loadout?.ClassId, _session.Simulation.AvailableClasses);
            _humanSeats.Add((client.SeatId, client.DisplayName, client.Identity.TalnodorUserId, client.Identity.Kind));
        }

        if (client.VerifiedSeat is { } joinedSeat) _publicParticipants[client.SeatId] = joinedSeat;

        Console.WriteLine($"JOIN {client.Role} '{client.DisplayName}' seat={client.SeatId} " +
                          $"{(client.IsMaster ? string.Empty : $"class={client.ClassId} ")}" +
                          $"{(client.Identity.TalnodorUserId is null ? string.Empty : $"talnodor={client.Identity.TalnodorUserId} ")}" +
                          $"({client.Connection.RemoteAddress})");

        // Late join: the scenario context and the authoritative baseline. The snapshot replaces all
        // predicted state, so the client trusts whatever tick this is stamped at.
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinAccepted, new JoinAccepted
        {
            SeatId = client.SeatId,
            Role = client.Role,
            TickRate = GaltarexWireLimits.SimulationTickRate,
            SnapshotEveryTicks = _options.SnapshotIntervalTicks,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ScenarioName = _scenario.Name,
            ArenaIndex = _session.World.ArenaIndex,
            ArenaCenterX = _session.World.Arena.CenterX,
            ArenaCenterZ = _session.World.Arena.CenterZ,
            ArenaHalfExtentX = _session.World.Arena.HalfExtentX,
            ArenaHalfExtentZ = _session.World.Arena.HalfExtentZ,
            TrapGhostRadius = client.IsMaster && _scenario.Traps.Count > 0 ? _scenario.Traps[0].RadiusMeters : 0f,
            CreatorSlots = client.IsMaster ? _session.Match.Triggers.CreatorSlots : Array.Empty<string>(),
            SpawnPalette = client.IsMaster
                ? new List<string>(_session.Match.Triggers.SpawnPalette.Select(u => u.Key)).AsReadOnly()
                : Array.Empty<string>(),
            TrapPalette = client.IsMaster
                ? new List<string>(_session.Match.Triggers.TrapPalette.Select(t => t.Kind)).AsReadOnly()
                : Array.Empty<string>(),
            SpawnPaletteCosts = client.IsMaster
                ? new List<int>(Enumerable.Range(0, _session.Match.Triggers.SpawnPalette.Count)
                    .Select(_session.Match.Triggers.SpawnPaletteCost)).AsReadOnly()
                : Array.Empty<int>(),
            TrapPaletteCosts = client.IsMaster
                ? new List<int>(Enumerable.Range(0, _session.Match.Triggers.TrapPalette.Count)
                    .Select(_session.Match.Triggers.TrapPaletteCost)).AsReadOnly()
                : Array.Empty<int>(),
            TrapPaletteRadii = client.IsMaster
                ? new List<float>(_session.Match.Triggers.TrapPalette.Select(trap => trap.RadiusMeters)).AsReadOnly()
                : Array.Empty<float>(),
            AvailableClasses = _session.Simulation.AvailableClasses,
            ClassId = client.ClassId,
            TalnodorUserId = client.Identity.TalnodorUserId,
            IdentityKind = client.Identity.Kind,
            IdentityVerified = client.VerifiedSeat is not null,
        }));
        // A fresh snapshot with hash gives the joiner a baseline at the current tick instead of
        // the last periodic one.
        var snapshot = _session.Simulation.BuildSnapshot(includeHash: true);
        var snapshotBytes = WorldStateSnapshotSerializer.ToBytes(snapshot);
        var snapshotFrame = WireProtocol.EncodeEnvelope(WireOpcode.Snapshot, snapshotBytes);
        client.Connection.Send(snapshotFrame);
        _pulse.RecordFrame(ServerFrameKind.Snapshot, snapshotFrame.Length, 1);
        if (TryEncodeJson(WireOpcode.HudState, WithPlayerReadout(BuildHud(client.IsMaster), client), out var hudFrame))
        {
            client.Connection.Send(hudFrame);
            _pulse.RecordFrame(ServerFrameKind.Hud, hudFrame.Length, 1);
        }
        AnnounceStatus();
    }

    private void HandleMatchMessage(RemoteClient client, WireOpcode opcode, ReadOnlyMemory<byte> body)
    {
        switch (opcode)
        {
            case WireOpcode.Ping:
                // Bounded echo traffic: at most two Pings per tick, so nobody can flood the
                // match loop through input or keep-alive opcodes (web platform.md, limit B).
                if (!WirePayloads.TryReadPing(body.Span, out var clientSentAt))
                {
                    Drop(client, $"Ping body is {body.Length} bytes, expected 8");
                    break;
                }

                // The size is checked before the cap, so a malformed Ping drops the connection
                // even when the seat is over the cap.
                if (client.InputsThisTick >= MaxInputsPerBatch)
                {
                    client.DroppedInputs++;
                    break;
                }

                client.InputsThisTick++;
                client.Connection.Send(WireProtocol.EncodeEnvelope(WireOpcode.Pong, WirePayloads.WritePing(clientSentAt)));
                break;

            case WireOpcode.JoinRequest:
                Drop(client, "a second JoinRequest after the seat was granted");
                break;

            case WireOpcode.StartMatch:
                // The public check comes before the role check, so in public mode even a
                // challenger's StartMatch gets a rejection rather than a drop.
                if (_options.PublicAdmission is not null)
                {
                    SendVerbRejected(client, opcode, "PlatformStartRequired", "Start this public match from its funded platform room.");
                    break;
                }
                if (!client.IsMaster)
                {
                    Drop(client, $"a challenger seat sent the master verb {opcode}");
                    break;
                }

                if (_started)
                {
                    SendVerbRejected(client, opcode, "AlreadyStarted", "the match has already started");
                    break;
                }

                // StartMatch is refused while the Master is alone AND nothing could take a seat —
                // no human joined and neither the room plan nor the scenario provides bots.
                // A Master who wants empty seats filled sets challengers.fillWithBots; one who wants
                // to wait for people just leaves the lobby open.
                if (!_options.BotsOnly && _humanSeats.Count == 0 &&
                    (_plan?.BotSeatCount ?? 0) == 0 &&
                    (!_scenario.Challengers.FillWithBots)) // A seat plan with bot seats guarantees a pool on its own.
                {
                    SendVerbRejected(client, opcode, "NoOpposition",
                        "nobody would fight — add a bot seat to the room plan, enable challengers.fillWithBots, or wait for a challenger to join");
                    break;
                }

                // This only sets the flag. TryStartMatch on the next pass still requires a joined
                // Master.
                _startRequested = true;
                break;

            case WireOpcode.FireTrigger:
            case WireOpcode.PossessUnit:
            case WireOpcode.ReleasePossession:
            case WireOpcode.Steer:
            case WireOpcode.HeroAttack:
            case WireOpcode.SpawnPaletteUnit:
            case WireOpcode.PlaceTrap:
                if (!client.IsMaster)
                {
                    // Creator verbs are reachable from the master's seat and nothing else.
                    Drop(client, $"a challenger seat sent the master verb {opcode}");
                    break;
                }

                HandleMasterVerb(client, opcode, body.Span);
                break;

            case WireOpcode.ChallengerInput:
                if (client.IsMaster)
                {
                    Drop(client, "the master seat sent ChallengerInput");
                    break;
                }

                // Inputs that arrive before the match starts are ignored.
                if (!_started) break;

                // The cap is checked before parsing here, so over-cap input is dropped even when
                // its body is malformed.
                if (client.InputsThisTick >= MaxInputsPerBatch)
                {
                    client.DroppedInputs++;
                    break;
                }

                if (!WirePayloads.TryReadChallengerInput(body.Span, out var moveX, out var moveZ,
                        out var flags, out var aimX, out var aimZ))
                {
                    Drop(client, $"ChallengerInput body is {body.Length} bytes or carries a non-finite value");
                    break;
                }

                client.InputsThisTick++;
                _session.World.IssueChallengerMove(client.SeatId, moveX, moveZ,
                    flags.HasFlag(ChallengerInputFlags.Dash), flags.HasFlag(ChallengerInputFlags.TriggerArm));
                if (flags.HasFlag(ChallengerInputFlags.Fire))
                    _session.World.IssueChallengerAttack(client.SeatId, aimX, aimZ);
                break;

            case WireOpcode.SetReady:
                // SetReady before the start is ignored silently, without parsing the body.
                if (!_started) break;
                if (!WirePayloads.TryReadSetReady(body.Span, out var readyState))
                {
                    Drop(client, $"a malformed {opcode} body");
                    break;
                }

                // "Ready" is a state bit for the master or the seat, nothing more.
                var accepted = client.IsMaster
                    ? _session.Match.SetMasterReady(readyState)
                    : _session.Match.SetSeatReady(client.SeatId, readyState);
                if (!accepted)
                    SendVerbRejected(client, opcode, "PhaseLocked", "nothing to ready for right now");
                // Sent even when the request is refused, so every screen shows the current ready
                // bits.
                BroadcastHud(onlyIfChanged: false);
                break;

            case WireOpcode.CastSkill:
                // Challenger seats only, once the match runs, under the same per-tick cap.
                if (client.IsMaster) { Drop(client, "the master seat sent CastSkill"); break; }
                if (!_started) break;
                if (client.InputsThisTick >= MaxInputsPerBatch) { client.DroppedInputs++; break; }

                if (!WirePayloads.TryReadCastSkill(body.Span, out var skillSlot, out var castX, out var castZ))
                {
                    Drop(client, $"CastSkill body is {body.Length} bytes, out of slot range, or non-finite");
                    break;
                }

                client.InputsThisTick++;
                _session.World.IssueCastSkill(client.SeatId, skillSlot, castX, castZ);
                break;

            default:
                // A known opcode that is not for this role, or a server-originated opcode
                // echoed back at us: logged and ignored, not a protocol violation worth a
                // disconnect.
                LoggingBootstrap.Debug($"ignoring unhandled opcode {opcode} from {Describe(client)}");
                break;
        }
    }

    private void HandleMasterVerb(RemoteClient client, WireOpcode opcode, ReadOnlySpan<byte> body)
    {
        if (!_started || _session.IsFinished)
        {
            SendVerbRejected(client, opcode, "MatchNotRunning", "the match is not running");
            return;
        }

        switch (opcode)
        {
            case WireOpcode.FireTrigger:
                if (!WirePayloads.TryReadFireTrigger(body, out var slot, out var cursorX, out var cursorZ))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the trigger body was malformed");
                    break;
                }
                var slots = _session.Match.Triggers.CreatorSlots;
                // slot is only bounded from above here, so the reader is assumed to give a
                // non-negative slot.
                if (slot >= slots.Count)
                {
                    SendVerbRejected(client, opcode, "NoSuchSlot", RejectionText.NoSuchSlot(slot));
                    break;
                }
                // The cursor is set before the trigger fires, so the trigger reads the position
                // from this message.
                _session.Match.Cursor = (cursorX, cursorZ);
                var triggerRejection = _session.Match.FireCreatorTrigger(slots[slot], _session.CurrentTick);
                if (triggerRejection != TriggerRejection.None)
                    SendVerbRejected(client, opcode, triggerRejection.ToString(), RejectionText.Describe(triggerRejection));
                break;

            case WireOpcode.PossessUnit:
                if (!WirePayloads.TryReadEntityId(body, out var entityId))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the possess body was malformed");
                    break;
                }
                var possessRejection = _session.Match.TryPossess(entityId, _session.CurrentTick);
                if (possessRejection != PossessionRejection.None)
                    SendVerbRejected(client, opcode, possessRejection.ToString(), RejectionText.Describe(
                        possessRejection, _session.Match.Possession.CooldownRemaining(_session.CurrentTick)));
                break;

            case WireOpcode.ReleasePossession:
                // Release is never blocked — it is the session's own escape hatch.
                _session.Match.Possession.Release(_session.CurrentTick);
                break;

            case WireOpcode.Steer:
                if (!WirePayloads.TryReadSteer(body, out var directiveX, out var directiveZ))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the steer body was malformed");
                    break;
                }
                _session.Match.Possession.Steer(directiveX, directiveZ, _session.CurrentTick);
                break;

            case WireOpcode.HeroAttack:
                if (!WirePayloads.TryReadEntityId(body, out var attackerId))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the attack body was malformed");
                    break;
                }
                _session.Match.Possession.AttackNow(attackerId, _session.CurrentTick);
                break;

            case WireOpcode.SpawnPaletteUnit:
            case WireOpcode.PlaceTrap:
                if (!WirePayloads.TryReadPalettePlacement(body, out var index, out var placedX, out var placedZ))
                {
                    SendVerbRejected(client, opcode, "BadBody", "the placement body was malformed");
                    break;
                }
                var placement = opcode == WireOpcode.SpawnPaletteUnit
                    ? _session.Match.SpawnUnit(index, placedX, placedZ, _session.CurrentTick)
                    : _session.Match.PlaceTrap(index, placedX, placedZ, _session.CurrentTick);
                if (placement != TriggerRejection.None)
                    SendVerbRejected(client, opcode, placement.ToString(), RejectionText.Describe(placement));
                break;
        }
    }

    /// <summary>
    /// A plain fact about a refused verb, for the player (and the seat's log): machine code,
    /// specific human sentence, nothing else — no timing hint, no hidden model.
    /// </summary>
    private void SendVerbRejected(RemoteClient client, WireOpcode verb, string code, string message)
    {
        LoggingBootstrap.Debug($"refuse {verb} from {Describe(client)}: {code} ({message})");
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.VerbRejected,
            new VerbRejected { Verb = verb.ToString(), Code = code, Message = message }));
    }

    private void Drop(RemoteClient client, string reason)
    {
        LoggingBootstrap.Warn($"drop {Describe(client)}: {reason}");
        // This is a hard disconnect with no flush, unlike the CloseAfterFlush refusals.
        client.Connection.Disconnect();
    }

    private int NextFreeSeatId()
    {
        // Seat ids run from 1 to 100. More than 100 lobby humans throws on the pump thread.
        for (var candidate = 1; candidate < 101; candidate++)
            if (_humanSeats.All(seat => seat.SeatId != candidate)) return candidate;
        throw new InvalidOperationException("no challenger seat id below 101 is free");
    }

    private static string Describe(RemoteClient client) =>
        client.Phase == ClientPhase.Joined
            ? $"{client.Role} '{client.DisplayName}' seat={client.SeatId} ({client.Connection.RemoteAddress})"
            : $"{client.Phase} ({client.Connection.RemoteAddress})";

    // --- broadcast helpers (main thread only) ----------------------------------------------------

    private void BroadcastSnapshot()
    {
        var snapshot = _session.Simulation.LastSnapshot;
        // With no snapshot yet, or nobody connected, the encode is skipped completely.
        if (snapshot is null || _clients.Count == 0) return;
        // The pooled encoder skips the per-snapshot array allocation; the envelope copies the
        // body into its own frame, so the pooled buffer can go back to the pool here.
        var pooled = WorldStateSnapshotSerializer.ToPooledBytes(snapshot, out var length);
        try
        {
            if (TryEncode(WireOpcode.Snapshot, pooled.AsSpan(0, length), out var encoded))
                Broadcast(encoded, ServerFrameKind.Snapshot);
        }
        finally
        {
            // The pooled buffer goes back in the finally block even when the envelope is over the
            // cap.
            ArrayPool<byte>.Shared.Return(pooled);
        }
    }

    /// <summary>
    /// The single check in front of every outbound frame: an oversized body is dropped with a
    /// named skip, never thrown out of the match thread (platform 6 — one bad group is not a
    /// dead server).
    /// </summary>
    private bool TryEncode(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        if (WireProtocol.TryEncodeEnvelope(opcode, body, out frame))
            return true;
        _pulse.RecordSkippedFrame();
        LoggingBootstrap.Error($"{opcode} body is {body.Length} bytes, over the {WireProtocol.MaxBodyLength}-byte " +
                       "wire cap — frame skipped");
        return false;
    }

    private bool TryEncodeJson<T>(WireOpcode opcode, T message, out byte[] frame)
    {
        if (WireProtocol.TryEncodeJsonEnvelope(opcode, message, out frame, out var bytes))
            return true;
        _pulse.RecordSkippedFrame();
        LoggingBootstrap.Error($"{opcode} body is {bytes} bytes, over the {WireProtocol.MaxBodyLength}-byte " +
                       "wire cap — frame skipped");
        return false;
    }

    private void BroadcastHud(bool onlyIfChanged)
    {
        if (_clients.Count == 0) return;
        // The signature is computed before the early return, so a forced send also refreshes the
        // value the next dedup compares against.
        var signature = HudChangeSignature();
        if (onlyIfChanged && _lastHudSignature == signature) return;
        _lastHudSignature = signature;

        // Encode the Master's authoritative payload ONCE and only derive a per-seat copy for
        // challengers.
        var full = BuildHud(forMaster: true);
        // The Master's frame is encoded lazily and at most once per broadcast, then shared by
        // every Master connection.
        byte[]? frameForMaster = null;
        var frameForChallenger = BuildHud(forMaster: false);

        foreach (var client in _clients)
        {
            if (client.Phase != ClientPhase.Joined) continue;
            if (client.IsMaster)
            {
                if (frameForMaster is null && !TryEncodeJson(WireOpcode.HudState, full, out frameForMaster))
                    continue;
                client.Connection.Send(frameForMaster);
                _pulse.RecordFrame(ServerFrameKind.Hud, frameForMaster.Length, 1);
            }
            else
            {
                // Each challenger gets its own encode, because the readout depends on that seat.
                if (!TryEncodeJson(WireOpcode.HudState, WithPlayerReadout(frameForChallenger, client), out var frame))
                    continue;
                client.Connection.Send(frame);
                _pulse.RecordFrame(ServerFrameKind.Hud, frame.Length, 1);
            }
        }
    }

    private HudState WithPlayerReadout(HudState state, RemoteClient client) => client.IsMaster
        ? state
        : state with
        {
            PlayerUiSection = Talnodor.TopDown.Aldeto.LocalPresentationSnapshot.PlayerSection(
                _session.Simulation.LastSnapshot, client.SeatId),
            PlayerUiTick = _session.Simulation.LastSnapshot?.Tick ?? -1
        };

    /// <summary>
    /// A cheap fingerprint of every HUD-visible fact, so the HUD is not re-sent every
    /// simulation tick when nothing changed.
    /// </summary>
    private int HudChangeSignature()
    {
        var match = _session.Match;
        var hash = new HashCode();
        hash.Add(match.Phases.Phase);
        hash.Add(match.Waves.WavesCleared);
        hash.Add(match.Possession.PossessedEntityId);
        hash.Add(_session.IsFinished);
        // The latest banner counts too, in the lobby as well as in the match.
        hash.Add(match.Banners.Count > 0 ? match.Banners[^1] : null, StringComparer.Ordinal);
        hash.Add(match.Traps.Live.Count);
        hash.Add(LobbyState(), StringComparer.Ordinal);
        hash.Add(_humanSeats.Count);
        hash.Add(_options.WaitChallengers);
        // Seat identities and loadouts are HUD facts before the start: the roster screen and
        // the room announcement both read them.
        // Bot-seat lobby facts: the open-seat readout, each bot's loadout, and the pilot
        // hand-off history must escape the HUD dedup or the lobby screens freeze mid-change.
        hash.Add(OpenSeatsRemaining());
        hash.Add(BotSeatCount());
        hash.Add(_pilotedSeats.Count);
        hash.Add(match.Phases.MasterReady);
        // The signature leaves out tick-by-tick fields such as PhaseRemainingTicks. Those only go
        // out on the unconditional ten-tick refresh or a forced send.
        hash.Add(match.Phases.ReadySeats);
        // Per-client roster fields are hashed only in the lobby, because BuildLobbyRoster returns
        // null once the match starts.
        if (!_started)
        {
            foreach (var client in _clients)
            {
                if (client.Phase != ClientPhase.Joined) continue;
                hash.Add(client.SeatId);
                hash.Add(client.DisplayName, StringComparer.Ordinal);
                hash.Add(client.ClassId, StringComparer.Ordinal);
            }
        }

        return hash.ToHashCode();
    }

    private HudState BuildHud(bool forMaster)
    {
        var match = _session.Match;
        var traps = new List<TrapView>(match.Traps.Live.Count);
        foreach (var trap in match.Traps.Live)
        {
            traps.Add(new TrapView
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
        }

        var state = new HudState
        {
            Tick = _session.CurrentTick,
            WaveIndex = match.Waves.CurrentWaveIndex,
            WaveCount = match.Waves.WaveCount,
            WaveState = match.Phases.Phase.ToString(),
            Phase = MatchPhases.ToWireToken(match.Phases.Phase),
            PhaseRemainingTicks = match.Phases.PhaseRemainingTicks(_session.CurrentTick),
            PhaseTotalTicks = match.Phases.PhaseTotalTicks,
            MatchElapsedTicks = match.StartedAtTick >= 0 ? Math.Max(0, _session.CurrentTick - match.StartedAtTick) : 0,
            IsBossWave = match.Phases.IsBossWave,
            MasterReady = match.Phases.MasterReady,
            ReadySeats = match.Phases.ReadySeats,
            ReadySeatsNeeded = match.Phases.ReadySeatsNeeded,
            LobbyStartRemainingTicks = LobbyStartRemainingTicks(),
            WavesCleared = match.Waves.WavesCleared,
            LiveBossCreatureId = match.Waves.LiveBossCreatureId,
            LiveBudget = match.Triggers.LiveBudget,
            LiveBudgetMax = _scenario.Budgets.LivePoints,
            MaxLiveTraps = match.Traps.MaxLiveTraps,
            Traps = traps,
            PossessedEntityId = match.Possession.PossessedEntityId,
            PossessionCooldownTicks = match.Possession.CooldownRemaining(_session.CurrentTick),
            Banner = match.Banners.Count > 0 ? match.Banners[^1] : null,
            MasterUnits = _started ? _session.World.CountLiveMasterUnits() : 0,
            Challengers = _started ? _session.World.CountLiveChallengers() : 0,
            IsFinished = _session.IsFinished,
            Outcome = _session.Outcome.ToString(),
            LobbyState = LobbyState(),
            SeatsSeated = _humanSeats.Count,
            SeatsNeeded = _options.WaitChallengers,
            OpenSeats = OpenSeatsRemaining(),
            BotSeats = BotSeatCount(),
            UnclaimedBecomeBots = UnclaimedSeatsBecomeBots(),
            LobbySeats = BuildLobbyRoster(),
            PilotedSeats = _pilotedSnapshot,
        };
        return forMaster ? state : HudVisibility.ForChallenger(state);
    }

    /// <summary>
    /// The lobby seat roster: every joined human with the class they picked (none for the
    /// Master), plus one row per BOT seat of a room plan. Null once the match runs — the roster
    /// is the lobby's and nobody's competitive information.
    /// </summary>
    private List<LobbySeatView>? BuildLobbyRoster()
    {
        if (_started) return null;
        var roster = new List<LobbySeatView>();
        foreach (var client in _clients
                     .Where(c => c.Phase == ClientPhase.Joined)
                     .OrderBy(c => c.SeatId))
            roster.Add(new LobbySeatView
            {
                SeatId = client.SeatId,
                Name = client.DisplayName,
                ClassId = client.IsMaster || client.ClassId.Length == 0 ? null : client.ClassId,
                IsMaster = client.IsMaster,
                Kind = client.Identity.Kind,
            });
        // A bot seat has no connection and no identity — the room chose its loadout by name.
        if (_plan is not null)
            foreach (var bot in _plan.Seats.Where(s => s.Kind == SeatIntentKind.Bot))
                roster.Add(new LobbySeatView { SeatId = -1, Name = "bot", ClassId = bot.ClassId, Difficulty = bot.Difficulty, IsBot = true });
        return roster;
    }

    private int LobbyStartRemainingTicks()
    {
        // -1 when there is no start countdown to show.
        if (_started || _startDeadlineTick == 0 || _options.ManualStart) return -1;
        // The value is clamped at 0, so a deadline that has passed shows zero rather than a
        // negative number.
        return (int)Math.Max(0, _startDeadlineTick - ServerTick);
    }

    /// <summary>Challenger seats not yet claimed by a connection — the room's open-seat readout (lobby only).</summary>
    private int OpenSeatsRemaining() => _started ? 0 : Math.Max(0, _openSeats - _humanSeats.Count);

    /// <summary>Seats the bot pool fills — the plan's declared count, or (without a plan) the live count after start.</summary>
    private int BotSeatCount()
    {
        if (_plan is not null) return _plan.BotSeatCount;
        if (!_started) return 0;
        return _session.World.Seats.Count(seat => seat.IsBot);
    }

    /// <summary>True when no seat plan is set and the scenario fills unclaimed seats with bots.</summary>
    private bool UnclaimedSeatsBecomeBots() =>
        _plan is null && _scenario.Challengers.FillWithBots;

    /// <summary>Master-facing "who are we waiting on", or null once the match runs.</summary>
    private string? LobbyState()
    {
        if (_started) return null;
        if (_options.BotsOnly) return "starting (bots only)";
        if (_options.PublicAdmission is not null && _authorizedPublicSeats is null) return "waiting for platform start approval";
        if (!_clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster)) return "waiting for the Master to join";
        if (_options.ManualStart && !_startRequested)
            return $"waiting for the Master to start ({_humanSeats.Count}/{_openSeats} seats)";
        if (!_startRequested && _humanSeats.Count < _options.WaitChallengers)
            return $"waiting for challengers ({_humanSeats.Count}/{_options.WaitChallengers})";
        return "starting…";
    }

    private void BroadcastEndOnce()
    {
        if (_endBroadcast) return;
        _endBroadcast = true;
        // Settlement happens once: non-public matches settle the configured pot, and public
        // matches split the funded pot by outcome and results.
        _settlement = _options.PublicAdmission is null ? _session.Match.Settle(_options.Pot) : PrizeCalculator.ComputePublic(_publicFundedPot, Outcome, _scenario.PrizePolicy, _session.World.BuildChallengerResults());
        var settlement = _settlement; // local for the projection closures
        if (_evidence is not null && _options.PublicBootstrap is { } evidenceRoom)
        {
            // Every positive award must belong to an admitted participant. A seat that was not
            // admitted throws on the lookup, and checked turns an amount too large for int into an
            // exception.
            var awards = settlement.Awards.Where(award => award.Amount > 0).Select(award => { var p = _publicParticipants[award.ChallengerId]; return new PublicMatchAward(p.SeatId, p.UserId, checked((int)award.Amount)); }).ToArray();
            _evidence.Complete(checked(new PublicMatchResult(evidenceRoom.Environment, evidenceRoom.RoomId, evidenceRoom.Release, evidenceRoom.ScenarioHash, Outcome.ToString().ToLowerInvariant(), _session.CurrentTick, _session.Simulation.LastStateHash.ToString("x16"), (int)settlement.Pot, awards, (int)settlement.ReturnedToMaster, string.Empty, DateTimeOffset.UtcNow)));
        }
        Console.WriteLine($"OUTCOME {Outcome} waves={_session.Match.Waves.WavesCleared}/{_scenario.Waves.Count} " +
                          $"ticks={_session.CurrentTick} hash={_session.Simulation.LastStateHash:x16}");
        foreach (var award in settlement.Awards)
            Console.WriteLine($"  PRIZE #{award.ChallengerId} {award.Amount} — {award.Reason}");
        Console.WriteLine($"  POT {settlement.Pot} returned={settlement.ReturnedToMaster} " +
                          $"burned={settlement.Burned} balances={settlement.Balances}");
        // Do not print Membership/SessionToken; the face is the join code and play counts only.
        Console.WriteLine($"  {_identity.ToTranscriptLine()}");
        var resultsBySeat = _session.World.BuildChallengerResults().ToDictionary(result => result.ChallengerId);
        var end = new MatchEnded
        {
            Outcome = Outcome.ToString(),
            WavesCleared = _session.Match.Waves.WavesCleared,
            Pot = settlement.Pot,
            PilotedSeats = _pilotedSnapshot,
            Awards = settlement.Awards.Select(a =>
            {
                // Awards without a matching result still appear, with an empty name and no user
                // id.
                resultsBySeat.TryGetValue(a.ChallengerId, out var result);
                return new AwardView
                {
                    ChallengerId = a.ChallengerId,
                    Amount = a.Amount,
                    Reason = a.Reason,
                    DisplayName = result?.DisplayName ?? string.Empty,
                    TalnodorUserId = result?.TalnodorUserId,
                };
            }).ToList(),
            ReturnedToMaster = settlement.ReturnedToMaster,
            Burned = settlement.Burned,
        };
        if (TryEncodeJson(WireOpcode.MatchEnded, end, out var endFrame))
            Broadcast(endFrame);
        // Forced, so the finished flag and outcome reach every screen even if the signature did
        // not change.
        BroadcastHud(onlyIfChanged: false);
        AnnounceStatus();
    }

    private void Broadcast(byte[] encodedFrame, ServerFrameKind kind = ServerFrameKind.Other)
    {
        var sent = 0;
        foreach (var client in _clients)
        {
            // Only joined seats receive broadcasts, so clients still in the handshake never get
            // match frames.
            if (client.Phase != ClientPhase.Joined) continue;
            client.Connection.Send(encodedFrame);
            sent++;
        }

        // The frame is counted once with the number of recipients, so bytes sent equal its length
        // times sent.
        _pulse.RecordFrame(kind, encodedFrame.Length, sent);
    }

    private void AnnounceStatus()
    {
        if (_announcer is null) return;
        _announcer.Announce(new RoomStatusReport
        {
            RoomId = _options.RoomId ?? string.Empty,
            Token = _options.AnnounceToken,
            Port = BoundPort,
            State = _session.IsFinished ? "finished" : _started ? "running" : "lobby",
            MasterSeated = _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster),
            HumanSeats = _clients
                .Where(c => c.Phase == ClientPhase.Joined)
                .Select(c => new RoomSeatView { SeatId = c.SeatId, Name = c.DisplayName, Kind = c.Identity.Kind })
                .ToList(),
            OpenSeats = OpenSeatsRemaining(),
            BotSeats = BotSeatCount(),
            Started = _started,
            Finished = _session.IsFinished,
            Outcome = _session.IsFinished ? Outcome.ToString() : null,
        });
    }

    // --- timeouts ---------------------------------------------------------------------------------

    /// <summary>
    /// Silent joined seats and stalled handshakes are unbounded if nothing watches them: a bare
    /// TCP connect with no <see cref="ClientHello"/> parks a <see cref="PeerConnection"/> forever,
    /// and a joined client that loses its network without a FIN leaves a dead seat the lobby
    /// counts as real. Sweeping in ticks keeps this inside the platform 6 guarantee.
    /// </summary>
    private void DropStaleClients()
    {
        // If both timeouts are 0 or less the sweep is turned off entirely.
        if (_silenceTimeoutTicks <= 0 && _handshakeTimeoutTicks <= 0) return;
        // Iterates over a copy, so a Drop that closes a connection cannot change the list during
        // the loop.
        foreach (var client in _clients.ToList())
        {
            if (client.Phase == ClientPhase.Joined)
            {
                // This is a strict greater-than, so a seat silent for exactly the timeout stays
                // for one more pass.
                if (_silenceTimeoutTicks > 0 && ServerTick - client.LastSeenTick > _silenceTimeoutTicks)
                {
                    _pulse.RecordTimeoutDrop(handshake: false);
                    Drop(client, $"silent for {_options.SilenceTimeoutSeconds:0.#}s");
                }
            }
            else if (_handshakeTimeoutTicks > 0 && ServerTick - client.ConnectedAtTick > _handshakeTimeoutTicks)
            {
                _pulse.RecordTimeoutDrop(handshake: true);
                Drop(client, $"did not finish the handshake within {_options.HandshakeTimeoutSeconds:0.#}s " +
                             $"(stuck at {client.Phase})");
            }
        }
    }
}
