using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalvoVia;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Snapshot;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.TopDown.Aldeto;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;
using WireJson = System.Text.Json.JsonSerializer;
namespace Galtarex.Host.Serve;

/// <summary>
/// The authoritative match server (docs/NETWORKING.md). It owns one <see cref="MatchSession"/>,
/// admits TCP clients through the handshake, and drives the match on a <see cref="MatchClock"/> tick
/// fed by a real elapsed-seconds timer — the protocol's first goal is "a person can play", so the
/// fixed-step loop that is right for tests (<see cref="RunTicks"/>) is wrong for a process whose whole
/// point is a game running in wall-clock time. All match state is mutated on the calling thread only;
/// socket threads never touch it (<see cref="MainThreadDispatcher"/> carries their events across).
/// <para>
/// The wire is the <c>2P</c> binary framing (<see cref="WireProtocol"/>): snapshots as real
/// <see cref="WorldStateSnapshotSerializer"/> bytes, HUD state as a MessagePack object frame, one TCP
/// connection per client.
/// </para>
/// </summary>
public sealed class MatchServer : IDisposable
{
    /// <summary>Ticks between HUD broadcasts (HUD also goes out on phase/visibility changes).</summary>
    private const int HudEveryTicks = 10;

    /// <summary>Process exit code when a match tick threw.</summary>
    public const int FaultedExitCode = 5;

    /// <summary>Per-connection input frames accepted in one server pass; the rest are counted as dropped.</summary>
    private const int MaxInputsPerBatch = 2;

    /// <summary>Ticks between room-browser status heartbeats.</summary>
    private const int AnnounceEveryTicks = 250;

    private readonly ServeOptions _options;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly ScenarioDefinition _scenario;
    private readonly MatchSession _session;
    private readonly MatchMonitor _monitor;
    private readonly ServerPulse _pulse;
    private readonly long _silenceTimeoutTicks;
    private readonly long _handshakeTimeoutTicks;
    private readonly long _lanOwnerJoinTimeoutTicks;
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly List<RemoteClient> _clients = new();
    private readonly List<(int SeatId, string Name, string Identity, string Kind)> _humanSeats = new();
    private readonly long _startDelayTicks;
    private readonly RoomSeatPlan? _plan;
    private readonly PublicSeatPlanEvidence? _publicSeatPlan;
    private readonly int _openSeats;
    private HashSet<Guid> _authorizedPublicSeats;
    private bool _publicStartAuthorized;
    private readonly IPublicAvatarImporter _avatarImporter;
    private readonly PublicImportStartGate _importStart;
    private readonly Dictionary<Guid, PublicAvatarImportRequest> _avatarImports = new();
    private readonly HashSet<Guid> _queuedAvatarImports = new();
    private readonly HashSet<Guid> _acknowledgedAvatarImports = new();
    private readonly Dictionary<int, GaltarexVerifiedSeat> _publicParticipants = new();
    private long _publicFundedPot;
    private long _publicStartDeadlineTick;
    private readonly PublicMatchEvidence? _evidence;
    private readonly MatchClock _clock = new(MatchSimulation.TickRate);
    private RoomAnnouncer? _announcer;
    private TcpListener? _listener;
    private readonly MatchIdentity _identity;
    private PrizeBreakdown? _settlement;
    private bool _started;
    private bool _startRequested;
    /// <summary>Final-results linger for a normally ended match (outcome/prizes already on the wire).</summary>
    private static readonly TimeSpan EndLinger = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Abort-path linger: just long enough to flush an already queued abort, outcome,
    /// prizes, or terminal fault frame to live sockets. A permanently wedged peer must never keep the
    /// room process alive.
    /// </summary>
    private static readonly TimeSpan ShortLinger = TimeSpan.FromMilliseconds(250);
    private readonly LanRoomOwnerGate? _lanOwner;
    private bool _endBroadcast;
    private long _startDeadlineTick;
    private int? _lastHudSignature;
    private IReadOnlyList<ArenaObstacle>? _obstacles;
    private PilotedSeatView[] _pilotedSnapshot;
    private readonly List<PilotedSeatView> _pilotedSeats = new();

    public MatchServer(
        ServeOptions options, ScenarioDefinition scenario, GaltarexTelemetryConfig? telemetry = null,
        GaltarexSocialConfig? social = null, GaltarexPilotsConfig? pilots = null,
        IPublicAvatarImporter avatarImporter = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A LAN bootstrap is only valid for a non-public, unsupervised, manual-start room whose
        // room id matches the bootstrap's.
        if (options.LanBootstrap != null &&
            (options.PublicAdmission != null || options.Supervised || !options.ManualStart || options.LanBootstrap.RoomId != options.RoomId))
            throw new InvalidOperationException("LAN ownership requires a matching private, manual-start room.");
        if (options.LanOwned && options.LanBootstrap == null)
            throw new InvalidOperationException("LAN ownership requires a private bootstrap.");
        _lanOwner = options.LanBootstrap == null ? null : new LanRoomOwnerGate(options.LanBootstrap);
        ArgumentNullException.ThrowIfNull(scenario);
        EnsurePublicLoadoutSupported(options.PublicAdmission?.Policy?.Kind);
        // A public room must listen on loopback only and start under supervisor control; bots-only
        // is incompatible with that.
        if (options.PublicAdmission != null && (!options.LoopbackOnly || !options.ManualStart || options.BotsOnly))
            throw new InvalidOperationException("Public matches require a private listener and supervisor-controlled start.");

        var loadoutPolicy = options.PublicAdmission?.Policy;
        if (loadoutPolicy?.Kind == "mmo-loadout")
        {
            var transferAuthority = options.PublicAdmission.TransferAuthority;
            // The import path needs an importer with a positive payload schema version, the
            // transfer authority, a non-empty child execution id, and a bootstrap carrying the
            // same loadout policy.
            if (avatarImporter?.SupportedPayloadSchemaVersion is > 0 &&
                transferAuthority != null && options.PublicBootstrap?.ChildExecutionId is { } child &&
                child != Guid.Empty && options.PublicBootstrap.LoadoutPolicy == loadoutPolicy)
            {
                // The core is linked in and the matching transfer authority is present. If
                // either is absent, admission remains closed rather than starting a
                // platform-verified room that can never materialise its preagreed avatar.
                _avatarImporter = avatarImporter;
                _importStart = new PublicImportStartGate(
                    options.PublicBootstrap.RoomId, child, loadoutPolicy,
                    transferAuthority);
            }
            else throw new InvalidOperationException("MMO loadout preparation requires the real core import adapter and current transfer authority.");
        }

        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _plan = options.SeatPlan;
        if (_plan != null)
        {
            // The seat count is checked against the unmodified scenario, because ApplySeatPlan
            // then overwrites Slots with the plan's count.
            if (_plan.Seats.Count > scenario.Challengers.Slots)
                throw new InvalidOperationException(
                    $"The seat plan names {_plan.Seats.Count} seat(s) but scenario '{scenario.Name}' has {scenario.Challengers.Slots} challenger slot(s) — shorten the plan or pick a bigger scenario.");
            scenario = ApplySeatPlan(scenario, _plan);
        }
        _scenario = scenario;
        // Without a plan, every challenger slot is open to humans.
        _openSeats = _plan?.OpenSeatCount ?? scenario.Challengers.Slots;
        _session = MatchSession.Create(scenario, options.Seed, social, pilots);
        // If the plan cannot be recorded as evidence, the evidence log marks a replay gap below
        // instead of failing construction.
        bool seatPlanRecorded = PublicSeatPlanEvidence.TryCreate(_plan, _session.Simulation, out _publicSeatPlan);
        _monitor = MatchMonitor.For(_session, options.HeartbeatSeconds, _clock);
        _pulse = new ServerPulse(options.HeartbeatSeconds);
        // AppContext.BaseDirectory, never LocalApplicationData — this binary runs on servers too.
        _identity = MatchIdentity.Load(AppContext.BaseDirectory, options.Seed ?? scenario.Arena.RngSeed);
        // Each timeout is converted from seconds to ticks at the same 50 Hz rate as _clock. Zero
        // or negative silence and handshake timeouts disable those drops; see DropStaleClients.
        _silenceTimeoutTicks = MatchClock.SecondsToTicks((float)options.SilenceTimeoutSeconds, MatchSimulation.TickRate);
        _handshakeTimeoutTicks = MatchClock.SecondsToTicks((float)options.HandshakeTimeoutSeconds, MatchSimulation.TickRate);
        _lanOwnerJoinTimeoutTicks = MatchClock.SecondsToTicks((float)options.LanOwnerJoinTimeoutSeconds, MatchSimulation.TickRate);
        _startDelayTicks = MatchClock.SecondsToTicks((float)options.StartDelaySeconds, MatchSimulation.TickRate);
        if (options.PublicBootstrap?.EvidenceDirectory is { } evidenceDirectory)
        {
            _evidence = new PublicMatchEvidence(evidenceDirectory,
                new PublicRoomEvidenceHeader(
                    options.PublicBootstrap.Environment, options.PublicBootstrap.RoomId,
                    options.PublicBootstrap.Release,
                    options.PublicBootstrap.ScenarioHash, options.Seed ?? scenario.Arena.RngSeed,
                    _publicSeatPlan!, social ?? new GaltarexSocialConfig(),
                    pilots ?? new GaltarexPilotsConfig()));
            if (!seatPlanRecorded)
                _evidence.Record("replayGap", 0, null);
            // Commands and state hashes are stamped with ServerTick, the server's pass counter,
            // not the session's own tick.
            _session.Simulation.CommandEnqueued += command => _evidence.RecordCommand(ServerTick, command);
            _session.Simulation.StateHashGenerated += (tick, hash) =>
                _evidence.Record("stateHash", ServerTick, new PublicStateHashEvidence(tick, hash.ToString("x16")));
        }
    }

    /// <summary>CLI entry: combine the generated scenario with the operator's seat plan (Host.md).</summary>
    private static ScenarioDefinition ApplySeatPlan(ScenarioDefinition scenario, RoomSeatPlan plan)
    {
        var bots = scenario.Challengers.BotPilots ?? new ScenarioBotPilots();
        var defaults = bots.Defaults;
        var botSeats = new ScenarioBotPilotSeat[plan.Seats.Count];
        // Bot seats fill the plan's slots after the open ones. With 2 open seats and 1 bot seat
        // the array has 3 entries, index 2 holds the bot, and indexes 0 and 1 stay null for
        // joining humans.
        var at = plan.OpenSeatCount;
        foreach (var seat in plan.Seats)
            if (seat.Kind == SeatIntentKind.Bot)
                botSeats[at++] = new ScenarioBotPilotSeat { ClassId = seat.ClassId ?? defaults.ClassId, Difficulty = seat.Difficulty ?? defaults.Difficulty };
        // Open seats fill in as humans join, the planned bot seats stay as planned —
        // fillWithBots is what the server's start logic keys on.
        return scenario with
        {
            Challengers = scenario.Challengers with
            {
                Slots = plan.Seats.Count,
                FillWithBots = true,
                BotPilots = bots with { Seats = botSeats },
            },
        };
    }

    /// <summary>Refuses every public loadout policy other than the standard kit.</summary>
    public static void EnsurePublicLoadoutSupported(string? kind)
    {
        // Null and the standard kit pass. Every other policy kind throws, so a room asking for any
        // other loadout fails at construction.
        if (kind is null or "standard-kit") return;
        // Real restricted supervision supplies a journal and a client-acknowledgement
        // transport. A self-asserted open/complete credential must fail closed for both imports
        // and equipment changes.
        throw new InvalidOperationException(
            "MMO loadout admission requires an enrolled restricted journal and acknowledgement transport.");
    }

    /// <summary>The bound TCP port (valid once <see cref="Start"/> has run) — `--port 0` means "any free one".</summary>
    public int BoundPort { get; private set; }

    /// <summary>
    /// Monotonic server game-tick accumulator, driven by <see cref="Step"/> passes (the main loop and
    /// <see cref="RunTicks"/>). NOT <see cref="MatchSession.CurrentTick"/> — that one starts at 1
    /// (the session spawns the field on tick 1 to match ScenarioRunner), while the pacing clock must
    /// start at 0 or the first tick would run at half dt.
    /// </summary>
    public long ServerTick { get; private set; }

    public MatchOutcome Outcome => _session.Outcome;

    public bool MatchStarted => _started;

    public InitialSnapshotFailure? LastJoinSnapshotFailure { get; private set; }

    public void AuthorizePublicStart(IReadOnlyList<Guid> fundedHumanSeats, long fundedPot)
    {
        ArgumentNullException.ThrowIfNull(fundedHumanSeats);
        // Accepted ranges: a pot of 0 to 1,400, and 1 to 5 funded seats, none empty and none
        // repeated.
        if (_options.PublicAdmission is null || fundedPot is < 0 or > 1_400 ||
            fundedHumanSeats.Count is < 1 or > 5 || fundedHumanSeats.Any(id => id == Guid.Empty) ||
            fundedHumanSeats.Distinct().Count() != fundedHumanSeats.Count)
            throw new ArgumentException("Invalid public start authorization.", nameof(fundedHumanSeats));
        var seats = fundedHumanSeats.ToHashSet();
        // Validation runs on the caller's thread; the state change is posted so it happens on the
        // serve loop's thread with every other mutation.
        _dispatcher.Post(() =>
        {
            // Only the first authorization takes effect. It fixes the funded seats and pot, arms
            // the start deadline and records the funding evidence.
            if (!_started && _authorizedPublicSeats is null)
            {
                _authorizedPublicSeats = seats;
                _publicFundedPot = fundedPot;
                // The deadline is measured in ServerTick from the moment the posted action runs on
                // the main thread, not from the moment the caller invoked this method.
                _publicStartDeadlineTick = ServerTick + 1_500; // thirty seconds at 50Hz
                _evidence?.Record("startAuthorized", ServerTick, new PublicFundingEvidence(
                    seats.ToArray(), fundedPot));
                _publicStartAuthorized = true;
            }
            // A repeated authorization for an imported party with the same funded seats and pot
            // re-arms the start; any other repeat is ignored.
            else if (!_started && _importStart is not null &&
                     (_authorizedPublicSeats?.SetEquals(seats) ?? false) &&
                     _publicFundedPot == fundedPot)
            {
                _publicStartAuthorized = true;
            }
        });
    }

    /// <summary>
    /// Private terminal preclaim gate for a materialisable loadout. It may become ready for
    /// immutable human imports, but it deliberately does not acquire match-resolution settlement
    /// authority or permit project/resolve.
    /// </summary>
    public void AuthorizePublicPreparation(IReadOnlyList<Guid> fundedHumanSeats, long fundedPot)
    {
        ArgumentNullException.ThrowIfNull(fundedHumanSeats);
        // An imported party needs 2 to 5 distinct, non-empty funded seats and a pot of 0 to 1,400.
        // It is only accepted when the import start gate exists.
        if (_importStart is null || fundedPot is < 0 or > 1_400 ||
            fundedHumanSeats.Count is < 2 or > 5 || fundedHumanSeats.Any(id => id == Guid.Empty) ||
            fundedHumanSeats.Distinct().Count() != fundedHumanSeats.Count)
            throw new ArgumentException("Invalid imported-party preparation authorization.");
        var seats = fundedHumanSeats.ToHashSet();
        _dispatcher.Post(() =>
        {
            // Preparation claims the seats, pot and deadline, but it leaves _publicStartAuthorized
            // false. Start still waits for a matching AuthorizePublicStart, which re-arms through
            // the second branch there.
            if (!_started && _authorizedPublicSeats is null)
            {
                _authorizedPublicSeats = seats;
                _publicFundedPot = fundedPot;
                _publicStartDeadlineTick = ServerTick + 1_500;
            }
            else if (!_started && (_authorizedPublicSeats?.SetEquals(seats) != true || _publicFundedPot != fundedPot))
                AbortMatch("the immutable imported party authorization changed");
        });
    }

    /// <summary>Queues one private server-verified import before the single immutable world start.</summary>
    public void QueuePublicAvatarImport(PublicAvatarImportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Copies the payload so a caller that changes its buffer afterwards cannot alter the
        // queued import. A null payload becomes an empty array.
        var frozen = request with { Payload = request.Payload?.ToArray() ?? [] };
        // Everything that can be checked without match state is checked here, including that the
        // import still fits on one private control line once serialized. A failure throws to the
        // caller instead of aborting the match.
        if (_importStart is null || _avatarImporter is null || frozen.ImportId == Guid.Empty ||
            frozen.Binding?.Transfer is not { } transfer ||
            !GaltarexTransferRules.ValidTransfer(transfer, _options.PublicAdmission!.Policy) ||
            transfer.RoomId != _options.PublicBootstrap!.RoomId || transfer.Role != "challenger" ||
            !GaltarexTransferRules.ValidPayload(transfer.ExportRef, frozen.Payload,
                _avatarImporter.SupportedPayloadSchemaVersion) ||
            !GaltarexTransferRules.FitsPrivateControlLine(WireJson.Serialize(
                new PublicRoomCommand("import", Array.Empty<Guid>(), 0) { Import = frozen }, PublicRoomControl.Json)))
            throw new ArgumentException("The private avatar import is unsupported or invalid.");
        _dispatcher.Post(() =>
        {
            if (_started || _session.IsFinished)
            {
                // Expected control-channel timing: an import that arrives after the start is
                // safely ignored because the original request identity remains immutable.
                return;
            }
            // One import per seat. An identical repeat is a no-op, and any change in id, binding
            // or payload abandons the match.
            if (_avatarImports.TryGetValue(transfer.SeatId, out var existing))
            {
                if (existing.ImportId != frozen.ImportId || existing.Binding != frozen.Binding ||
                    !existing.Payload.AsSpan().SequenceEqual(frozen.Payload))
                    AbortMatch("the immutable avatar import changed");
                return;
            }
            // At most 4 imports, and an import id may not be reused across seats.
            if (_avatarImports.Count >= 4 || _avatarImports.Values.Any(value => value.ImportId == frozen.ImportId))
            {
                AbortMatch("duplicate or excess avatar import");
                return;
            }
            _avatarImports.Add(transfer.SeatId, frozen);
        });
    }

    /// <summary>Connections currently held (established through the handshake but not yet dropped).</summary>
    public IReadOnlyList<RemoteClient> Clients => _clients;
    public int PilotCommandsIssued => _session.PilotCommandsIssued;

    public IReadOnlyList<PilotedSeatView> PilotedSeats => _pilotedSeats;

    /// <summary>Binds the listener and starts accepting. Idempotent.</summary>
    public void Start()
    {
        if (_listener != null) return;
        _listener = new TcpListener(_options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any, _options.Port);
        _listener.Start();
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
        Console.WriteLine(
            $"SERVE listening port={BoundPort} scenario={_scenario.Name} " +
            $"(id={_scenario.Id} rev={_scenario.Revision}) seed={(_options.Seed?.ToString() ?? "authored")} " +
            $"snapshotEvery={_options.SnapshotIntervalTicks} wire=v2 " +
            $"simCore={MatchSimulation.SimCoreToken[..8]}…");
        Console.WriteLine($"SERVE join with: Galtarex.Game --join <this-host>:{BoundPort} --role master");
        if (_publicSeatPlan != null) Console.WriteLine(_publicSeatPlan.Announcement);
        Console.WriteLine(_options.PublicAdmission != null
            ? "SERVE public lobby: verified platform admission and supervisor-approved funding are required."
            : _options.BotsOnly
            ? "SERVE bots-only: the match starts immediately, so joins will be refused with MATCH_STARTED."
            : _options.ManualStart
            ? "SERVE lobby: manual start — the match begins when the Master sends StartMatch. No authentication — LAN/self-host only (no real gold)."
            : $"SERVE lobby: waiting for the Master, then {_options.WaitChallengers} challenger(s) " +
              $"or {_options.StartDelaySeconds:0.#}s. No authentication — LAN/self-host only (no real gold).");
        if (_options.AnnounceHost is { } announceHost)
        {
            _announcer = new RoomAnnouncer(announceHost, _options.AnnouncePort, _dispatcher);
            Console.WriteLine($"SERVE room={_options.RoomId} announcing to {announceHost}:{_options.AnnouncePort}");
            AnnounceStatus(); // the browser learns about the room before anyone has joined
        }
    }

    /// <summary>
    /// The serve loop: a <see cref="PeriodicTimer"/> at the tick rate drives <see cref="Step"/>
    /// with the real elapsed seconds (not a fixed dt — the protocol's goal #1 is the game actually
    /// playing, which means honest pacing); the loop returns after the match ends plus
    /// <see cref="EndLinger"/> of linger for the final broadcasts to leave the socket buffers, or
    /// on cancellation, which aborts the match and lingers briefly first.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        Start();
        // One 20 ms period, matching the 50 Hz tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20)); // one 50 Hz tick
        var stopwatch = Stopwatch.StartNew();
        double lastSeconds = 0;
        DateTime? lingerUntil = null;
        bool exitAfterReached = false;
        bool faulted = false;
        while (true)
        {
            bool cancelled = false;
            try
            {
                // The call returns false only when the timer is disposed. Cancellation surfaces as
                // an exception instead.
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException) { cancelled = true; }
            if (cancelled)
            {
                AbortMatch("server shutting down");
                // lingerUntil is set once. A second exit path that is reached during the linger
                // cannot extend it.
                lingerUntil ??= DateTime.UtcNow + ShortLinger;
                await DrainUntilAsync(lingerUntil.Value).ConfigureAwait(false);
                break;
            }
            double now = stopwatch.Elapsed.TotalSeconds;
            // Real elapsed seconds go to the clock, which decides how many ticks this pass runs.
            // lastSeconds advances only after a successful step.
            try { Step(_clock.Advance((float)(now - lastSeconds))); }
            catch (Exception error)
            {
                // Fail closed and keep the room visible instead of firing an unobserved async
                // exception or disappearing while its session is still listed.
                faulted = true;
                LoggingBootstrap.Error($"the match tick failed: {error}");
                AbortMatch("the match failed: " + error.GetType().Name + " — " + error.Message);
                lingerUntil ??= DateTime.UtcNow + EndLinger;
                await DrainUntilAsync(lingerUntil.Value).ConfigureAwait(false);
                break;
            }
            lastSeconds = now;
            // The ExitAfterTicks cap only applies while the match is still running. A match that
            // finished on its own keeps the longer EndLinger and its real outcome.
            if (!_session.IsFinished && _options.ExitAfterTicks > 0 && ServerTick >= _options.ExitAfterTicks)
            {
                exitAfterReached = true;            // automation: settle, tell everyone, walk away
                AbortMatch("exit-after-ticks reached");
            }
            if (_session.IsFinished || exitAfterReached)
            {
                // ONE shared shutdown path for every tick-based exit: linger long enough— and only
                // long enough — for queued final/abort frames and outcome persistence attempts to
                // reach live connections. A brief terminal sweep continues during this window.
                lingerUntil ??= DateTime.UtcNow + (exitAfterReached ? ShortLinger : EndLinger);
                // Until the linger expires the loop keeps calling Step, so posted closes drain and
                // late handshakes are still answered.
                if (DateTime.UtcNow >= lingerUntil.Value) break;
            }
        }
        // The summary reads the live client list. Shutdown closes and drains connections, and that
        // can remove clients, so the summary must come first.
        WriteRunSummary();
        Shutdown();
        // Exit codes: 5 for a fault, 0 for victory or the exit-after cap, 3 for defeat, 4 for
        // anything else.
        if (faulted) return FaultedExitCode;
        // ExitAfterTicks is host automation (a long soak: settle and leave), reported as success.
        return exitAfterReached ? 0 : Outcome switch
        {
            MatchOutcome.Victory => 0,
            MatchOutcome.Defeat => 3,
            _ => 4, // Abandoned — the match never reached an ending
        };
    }

    /// <summary>Flushes dispatcher-posted state changes without blocking the game tick cadence.</summary>
    private async Task DrainUntilAsync(DateTime until)
    {
        // Keeps draining every 10 ms so OnClosed and other posted work still run during the
        // linger.
        while (DateTime.UtcNow < until)
        {
            _dispatcher.Drain();
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
        }
        _dispatcher.Drain();
    }

    /// <summary>
    /// Writes `MatchMonitor`'s `run-summary.json` for this process's lifetime (operators/Host.md):
    /// outcome, how many master-placed units each challenger killed (per-challenger in a 2-or-more
    /// human match), and whether each human's break cap forfeited their share.
    /// </summary>
    private void WriteRunSummary()
    {
        if (!_telemetry.Enabled) return;
        var humanSeats = _clients.Count(c => c.Phase == ClientPhase.Joined);
        var path = _monitor.WriteSummary(
            _telemetry.ResolveDirectory(), _scenario,
            _options.Seed ?? _scenario.Arena.RngSeed,
            _session.World.BuildChallengerResults(), _settlement, _identity,
            _pulse.Snapshot(_clients.Count, humanSeats, 0, _clock.TicksDropped));
        if (path != null) Console.WriteLine($"  SUMMARY {path}");
    }

    /// <summary>
    /// Runs the match for exactly <paramref name="ticks"/> ticks and returns when the match ends or
    /// the budget is spent, whichever comes first. Test/automation driver only: for a human to
    /// actually play, <see cref="RunAsync"/>'s wall-clock pacing is the truthful clock — and for a
    /// match that waits on humans, a fixed-step burst would resolve the wave long before anyone
    /// could connect. Passing 0 with no clients advances nothing.
    /// </summary>
    public void RunTicks(int ticks)
    {
        Start();
        for (int i = 0; i < ticks; i++) Step(1);
    }

    /// <summary>
    /// Ends the match immediately as <see cref="MatchOutcome.Abandoned"/>, tells every connected
    /// client (an ABORT notice, then the normal MatchEnded broadcast carrying the abandonment
    /// settlement). Main-thread only, like every other state mutation here.
    /// Idempotent on an already-finished match. <paramref name="reason"/> is carried on the ABORT
    /// notice's <c>Message</c> text.
    /// </summary>
    public void AbortMatch(string reason)
    {
        // On an already finished match nothing is sent and the session is left untouched.
        if (_session.IsFinished) return;

        // The ABORT notice goes out before the session ends, so clients see the reason before
        // MatchEnded arrives.
        if (TryEncodeJson(WireOpcode.ServerNotice,
                new ServerNotice { Code = "ABORT", Message = reason }, out var noticeFrame))
            Broadcast(noticeFrame);

        _session.Abort();
        BroadcastEndOnce();
    }

    /// <summary>Stops listening and ends every connection. Safe to call more than once.</summary>
    public void Dispose()
    {
        // Connections close first; the monitor, evidence and session are disposed after no more
        // frames can be posted against them.
        Shutdown();
        _monitor.Dispose();
        _evidence?.Dispose();
        _session.Dispose();
    }

    /// <summary>
    /// One server pass: advance the tick clock by <paramref name="ticks"/>, run the session over
    /// those ticks (snapshots stream on their own cadence inside it), push the HUD when something
    /// changed, and drop connections that stopped talking. With <paramref name="ticks"/> 0 nothing
    /// simulates (the server merely answers); a test that wants the match to actually play drives
    /// the transport with <see cref="RunTicks"/> and the handshake helpers instead.
    /// </summary>
    private void Step(int ticks)
    {
        long stepStartedAt = Stopwatch.GetTimestamp();
        StepCore(ticks, out int stepped, out int dispatched);
        _pulse.RecordPass(Stopwatch.GetTimestamp() - stepStartedAt, stepped, dispatched);

        // Sampled once per pass, at its end — queues only change between passes, so this is the
        // same value an on-change trace would see, without a sample per send.
        int humanSeats = 0, deepestQueue = 0;
        foreach (var client in _clients)
        {
            if (client.Phase == ClientPhase.Joined) humanSeats++;
            int queued = client.Connection.QueuedFrames;
            if (queued > deepestQueue) deepestQueue = queued;
        }
        _pulse.MaybeBeat(ServerTick, _clients.Count, humanSeats, deepestQueue, _clock.TicksDropped);
    }

    private void StepCore(int ticks, out int stepped, out int dispatched)
    {
        stepped = 0;
        // A zero-tick pass still advances ServerTick by one. Timeouts, the start deadline, the
        // LAN-owner wait and the announce cadence therefore keep counting even when the clock
        // produced no simulated tick, while the session itself only advances in the loop below.
        ServerTick += Math.Max(1, ticks);

        // Reset every connection's per-tick input counter BEFORE dispatch drains the pass's
        // decoded frames.
        foreach (var client in _clients) client.InputsThisTick = 0;
        // Drain first so a connection that closed since the last pass is already detached.
        dispatched = _dispatcher.Drain();
        // The owner's join window is counted from ServerTick 0, the first server pass, not from
        // the listener binding.
        if (_lanOwner is { IsClaimed: false } && _lanOwnerJoinTimeoutTicks > 0 &&
            ServerTick >= _lanOwnerJoinTimeoutTicks && !_session.IsFinished)
            AbortMatch("The room host did not join. Create a new room to try again.");
        // Runs every pass, including passes where no session tick elapses, so a start posted
        // during the lobby is taken on the next pass.
        TryStartMatch();
        if (_announcer is not null && ServerTick % AnnounceEveryTicks == 0) AnnounceStatus();

        // Before the start and after the end, the session is not ticked at all. The HUD is still
        // sent on change so lobby and results screens stay current.
        if (!_started || _session.IsFinished)
        {
            // Still answer — the server sits on the lobby / end state for joiners and watchers.
            BroadcastHud(onlyIfChanged: true);
            DropStaleClients();
            return;
        }
        // One session tick per clock tick; snapshots and HUD follow the simulation's own cadence.
        for (int tick = 0; tick < ticks && !_session.IsFinished; tick++)
        {
            _session.Tick(1);
            stepped++;
            // SnapshotIntervalTicks must be positive; zero makes this modulo throw inside the
            // tick, and RunAsync then treats that as a faulted match. With an interval of 5,
            // snapshots go out on session ticks 5, 10, 15 and so on.
            if (_session.CurrentTick % _options.SnapshotIntervalTicks == 0)
                BroadcastSnapshot(null);
            // Every HudEveryTicks (10) session ticks the HUD is sent unconditionally, which is
            // five times a second at 50 Hz. On the other ticks it goes out only when
            // HudChangeSignature moved.
            BroadcastHud(onlyIfChanged: _session.CurrentTick % HudEveryTicks != 0);
        }
        // Reached on the pass where the session finished, so final frames go out before stale
        // connections are swept.
        if (_session.IsFinished) BroadcastEndOnce();
        DropStaleClients();
    }

    private void TryStartMatch()
    {
        if (_started || _session.IsFinished) return;
        if (_options.PublicAdmission != null)
        {
            // A deadline of 0 means no authorization has armed one yet.
            if (_publicStartDeadlineTick != 0 && ServerTick >= _publicStartDeadlineTick)
            {
                AbortMatch("funded participants did not finish joining before the start deadline");
                return;
            }
            // The joined verified seats must equal the authorized set exactly. One seat missing or
            // one unauthorized seat present keeps the room waiting until the deadline aborts it.
            var joined = _clients.Where(client => client.Phase == ClientPhase.Joined && client.VerifiedSeat is not null)
                .Select(client => client.VerifiedSeat!.SeatId).ToHashSet();
            // Until AuthorizePublicStart or AuthorizePublicPreparation has run,
            // _authorizedPublicSeats is null and a public room never starts.
            if (_authorizedPublicSeats is null || !_authorizedPublicSeats.SetEquals(joined)) return;
            // Import path. Each stage below runs across several passes, and any refusal ends the
            // match as abandoned rather than starting with a partial party.
            if (_importStart is not null)
            {
                var humans = _clients.Where(client => client.Phase == ClientPhase.Joined && !client.IsMaster).ToArray();
                // Preparation and enqueueing run once. After ImportSeatsPrepared turns true, later
                // passes only collect results.
                if (!_session.ImportSeatsPrepared)
                {
                    // Every joined non-master human needs an admitted transfer and a queued import
                    // whose binding equals it. Until all match, preparation does not begin.
                    if (humans.Length == 0 || humans.Any(client => client.Transfer is null ||
                        !_avatarImports.TryGetValue(client.VerifiedSeat!.SeatId, out var request) ||
                        request.Binding != client.Transfer))
                        return;
                    // Reserve and materialise the party BEFORE the match exists, while its
                    // immutable tick-0 prelude is rewritable. Importing after Start would be an
                    // authority-valid late public wish and would legitimately trip OUT_OF_ORDER.
                    _session.PrepareImportSeats(_humanSeats);
                    _session.StepImportPreparation();
                    _session.StepImportPreparation();
                    foreach (var human in humans)
                    {
                        var request = _avatarImports[human.VerifiedSeat!.SeatId];
                        // Each import is expected to apply on the session tick after the current
                        // one, and the gate must accept that expectation before the importer
                        // enqueues it.
                        if (!_importStart.TryExpect(request.ImportId, request.Binding, _session.CurrentTick + 1) ||
                            !_avatarImporter!.TryEnqueue(_session, human.SeatId, request))
                        { AbortMatch("the core avatar import was refused before start"); return; }
                        _queuedAvatarImports.Add(request.ImportId);
                    }
                }
                if (_importStart.Failed) { AbortMatch("the avatar import failed"); return; }
                // Results arrive over later passes. Each pass steps preparation once more and
                // acknowledges whatever results have appeared.
                if (_acknowledgedAvatarImports.Count < _queuedAvatarImports.Count)
                {
                    _session.StepImportPreparation();
                    foreach (var request in _avatarImports.Values)
                    {
                        // Skips imports that were never queued, imports already acknowledged, and
                        // imports with no result yet.
                        if (!_queuedAvatarImports.Contains(request.ImportId) ||
                            _acknowledgedAvatarImports.Contains(request.ImportId) ||
                            !_avatarImporter!.TryReadResult(_session, request.ImportId, out var result)) continue;
                        // A result must carry the same import id and binding hash as the request
                        // it answers, or the match aborts.
                        if (result is null || result.ImportId != request.ImportId ||
                            result.BindingSha256 != request.Binding.Transfer!.BindingSha256)
                        { AbortMatch("the core returned a mismatched import result"); return; }
                        var acknowledgement = new PublicImportAcknowledgement(
                            _options.PublicBootstrap!.ChildExecutionId,
                            result.ImportId, _options.PublicBootstrap!.RoomId, request.Binding.Transfer!.SeatId,
                            result.BindingSha256, result.AppliedTick,
                            result.Applied ? "applied" : "rejected",
                            result.RefusalCode);
                        if (!PublicImportStartGate.ValidAcknowledgement(acknowledgement)) { AbortMatch("the core import result is malformed"); return; }
                        bool accepted = _importStart.TryAccept(acknowledgement, _session.CurrentTick);
                        if (accepted || acknowledgement.Status == "rejected")
                        { AbortMatch("Restricted import acknowledgement transport is unavailable."); return; }
                        if (!accepted)
                        { AbortMatch("the applied import acknowledgement was refused"); return; }
                        _acknowledgedAvatarImports.Add(request.ImportId);
                    }
                }
                // Start also needs the explicit start authorization, and the import gate must
                // report every joined human seat ready.
                if (!_publicStartAuthorized || !_importStart.IsReady(humans.Select(client => client.VerifiedSeat!.SeatId).ToArray()))
                    return;
            }
            else if (!_publicStartAuthorized) return;
            // A public room counts as start-requested once authorized, so the manual-start check
            // below passes without a StartMatch verb. A master or a claimed LAN owner must still
            // be present.
            _startRequested = true;
        }
        bool hasMaster = _clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster);
        if (!_options.BotsOnly)
        {
            // Without a seated master, only a claimed LAN owner who is present may start the room.
            if (!hasMaster && (_lanOwner?.IsClaimed != true ||
                               !_clients.Any(c => c.Phase == ClientPhase.Joined && c.IsLanOwner)))
                return;
            if (_options.ManualStart)
            {
                if (!_startRequested) return;
            }
            else if (!_startRequested)
            {
                // Auto-start fires on whichever comes first: enough seated humans, or the deadline
                // armed when the master joined.
                bool waitSatisfied = _humanSeats.Count >= _options.WaitChallengers;
                // _startDeadlineTick is 0 until a master joins, and it is reset to 0 when the
                // master leaves before the start.
                bool deadlineReached = _startDeadlineTick != 0 && ServerTick >= _startDeadlineTick;
                if (!waitSatisfied && !deadlineReached) return;
            }
        }
        _started = true;
        // Prepared public matches start from the prepared world, which already holds the imported
        // party. Every other room seats _humanSeats fresh.
        if (_importStart is null)
            _session.Start(_humanSeats);
        else
            _session.StartPreparedMatch();
        foreach (var client in _clients)
            // Prepared public humans are imported; a prelude SelectClass would replace
            // the audited loadout.
            if (_importStart is null && client.Phase == ClientPhase.Joined && !client.IsMaster && client.ClassId.Length > 0)
                _session.World.IssueSelectClass(client.SeatId, client.ClassId);
        Console.WriteLine($"START tick={_session.CurrentTick} humans={_humanSeats.Count} " +
                          $"seats={_session.World.Seats.Count}");
        BroadcastHud(onlyIfChanged: false);
        // Announces the lobby-to-running change immediately rather than waiting up to
        // AnnounceEveryTicks passes.
        AnnounceStatus(); // started/finished flip, without waiting for the next heartbeat tick
    }

    private void Shutdown()
    {
        // Each step checks for null before acting, so calling Shutdown again only drains the
        // dispatcher.
        _announcer?.Dispose();
        _announcer = null;
        // Iterates over a copy so closing connections can change the list safely.
        foreach (var client in _clients.ToList())
            client.Connection.CloseAfterFlush();
        _dispatcher.Drain();
        _listener?.Stop();
        _listener = null;
    }

    // ------------------------------------------------------------------ accept + read threads
    // Socket threads only move bytes into the dispatcher. The game/connection state above is
    // mutated exclusively on the serve loop's thread (Step/Shutdown).

    private async Task AcceptLoopAsync()
    {
        // Works on a local copy, so Shutdown clearing the field does not affect this loop.
        // Stopping the listener makes the accept throw, which ends the loop.
        var listener = _listener;
        if (listener == null) return;
        while (true)
        {
            TcpClient socket;
            try { socket = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }

            var connection = new PeerConnection(socket, _dispatcher);
            var client = new RemoteClient(connection);
            connection.Tag = client;
            // Handlers are attached before Start, so no frame or close event can arrive unhandled.
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            _dispatcher.Post(() =>
            {
                // MaxClients counts every held connection, including those still in the handshake,
                // not only seated players.
                if (_clients.Count >= _options.MaxClients)
                {
                    LoggingBootstrap.Warn($"refusing {connection.RemoteAddress}: {_options.MaxClients} connection slot(s) already in use");
                    // Refused makes OnFrame ignore anything else this socket sends before it
                    // closes.
                    client.Phase = ClientPhase.Refused;
                    connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.ServerNotice, new ServerNotice
                    {
                        Code = "LOBBY_FULL",
                        Message = $"the server is full ({_options.MaxClients} connections)",
                    }));
                    connection.CloseAfterFlush();
                    return;
                }
                client.ConnectedAtTick = ServerTick;
                client.LastSeenTick = ServerTick;
                _clients.Add(client);
                LoggingBootstrap.Debug($"accepted {connection.RemoteAddress} ({_clients.Count}/{_options.MaxClients})");
            });
            connection.Start();
        }
    }

    /// <summary>A connection ended the transport's way (EOF, reset, stall, malformed frame, write error).</summary>
    private void OnClosed(PeerConnection connection)
    {
        // Refused connections were never added and already-removed ones are skipped, so a single
        // close is processed only once.
        if (connection.Tag is not RemoteClient client || !_clients.Remove(client)) return;

        _pulse.RecordDrop(connection.CloseReason);
        // The LAN owner leaving ends the room unless the end has already been broadcast. The rest
        // of the departure handling is skipped.
        if (client.IsLanOwner && !_endBroadcast)
        {
            AbortMatch("The room host left. Return to Friends to create or join another game.");
            return;
        }
        // Only a seat with a platform identity leaves a public replay/report trace; an anonymous
        // LAN socket must never mint a proof-bearing participant record.
        if (client.VerifiedSeat is not null) _evidence?.Record("disconnect", ServerTick, true);
        if (connection.CloseReason == PeerCloseReason.FramingStall)
            // The counters are connection-lifetime observations, so this names what the drop was about.
            LoggingBootstrap.Warn($"drop {Describe(client)}: could not keep up — the outbound queue filled " +
                                  $"({connection.PeakQueuedFrames}/{PeerConnection.OutboundQueueCapacity} frames at its deepest, " +
                                  $"{connection.FramesSent} sent)");
        if (client.Phase == ClientPhase.Joined)
        {
            Console.WriteLine($"LEAVE {client.Role} '{client.DisplayName}' seat={client.SeatId} ({connection.RemoteAddress})");
            // A connection that outran the per-tick input cap is a client bug worth seeing in logs.
            if (client.DroppedInputs > 0) LoggingBootstrap.Debug($"seat {client.SeatId} had {client.DroppedInputs} input(s) dropped by the flood cap");
            // Before the start, a departing challenger's seat id is freed, and NextFreeSeatId may
            // give it to the next joiner.
            if (!_started && !client.IsMaster)
                _humanSeats.RemoveAll(seat => seat.SeatId == client.SeatId);
            else if (_started && !client.IsMaster)
            {
                // After the start, the seat stays in _humanSeats and in the world, so its id is
                // never reissued.
                _session.World.MarkSeatDeparted(client.SeatId);
                bool handedToPilot =
                    _session.TryHandSeatToPilot(client.SeatId, client.ClassId, out var pilotDifficulty);
                // The match goes on without them: a pilot may take the seat, and their share is
                // forfeit either way.
                Console.WriteLine(handedToPilot
                    ? $"DEPART seat={client.SeatId} '{client.DisplayName}' — a pilot takes the seat " +
                      $"({client.ClassId}, tick {_session.CurrentTick}); their share stays forfeit"
                    : $"DEPART seat={client.SeatId} '{client.DisplayName}' " +
                      "— the run continues without them and their share is forfeit");
                if (handedToPilot)
                {
                    _pilotedSeats.Add(new PilotedSeatView
                    {
                        SeatId = client.SeatId, Name = client.DisplayName,
                        ClassId = client.ClassId, Difficulty = pilotDifficulty,
                        SinceTick = _session.CurrentTick,
                    });
                    // Immutable copy for HUD and MatchEnded, so frames built later never share the
                    // live list.
                    _pilotedSnapshot = _pilotedSeats.ToArray();
                }
            }
            // A master who leaves before the match starts returns the lobby to waiting; the
            // grace clock stays frozen until a master is seated again.
            if (!_started && client.IsMaster)
            {
                // Resets the grace clock. The next master to join re-arms it from that join's
                // tick.
                _startDeadlineTick = 0;
                _startRequested = false;
                LoggingBootstrap.Info("the master left before the start; the lobby is waiting again");
            }
            if (client.IsMaster) _session.Match.Phases.MasterIsSeated = false;
            AnnounceStatus();
        }
        else
            LoggingBootstrap.Debug($"{connection.RemoteAddress} disconnected during {client.Phase}");
    }

    /// <summary>
    /// One decoded wire frame — routed by handshake state to the hello parser, the JoinRequest parser,
    /// or the post-join message switch.
    /// </summary>
    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (connection.Tag is not RemoteClient client || client.Phase == ClientPhase.Refused) return;
        // Any frame at all, including one that is later refused, counts as proof the connection is
        // alive.
        client.LastSeenTick = ServerTick;
        // In a public room the first frame must be the admission proof. It is consumed here and
        // never reaches the handshake switch.
        if (_options.PublicAdmission is { } admission && client.VerifiedSeat is null)
        {
            GaltarexBridgeBindingV2? transfer = null;
            var seat = frame.Code == 'A'
                ? admission.Redeem(WireProtocol.ReadObjectFrame<PublicAdmissionProof>(ref frame), out transfer) : null;
            // Markets must never split one human's shared wallet or authorize twice.
            if (seat is null || _clients.Any(other => other != client && other.VerifiedSeat is { } existing &&
                (existing.SeatId == seat.SeatId || existing.UserId == seat.UserId)))
            { Drop(client, "public admission refused"); return; }
            client.VerifiedSeat = seat;
            client.Transfer = transfer;
            _evidence?.Record("admission", ServerTick, true);
            // The proof is this frame's whole purpose; the handshake starts with the next frame.
            return;
        }
        // Evidence records only that an input arrived, and only for frames within these size
        // limits.
        if (client.VerifiedSeat is not null && frame.Payload.Length <= 65537 &&
            (frame.Text?.Length ?? 0) <= 65536) _evidence?.Record("input", ServerTick, null);
        switch (client.Phase)
        {
            case ClientPhase.AwaitingHello:
                HandleHello(client, frame);
                break;
            case ClientPhase.AwaitingJoin:
                if (!WireProtocol.TryReadEnvelope(ref frame, out var joinOpcode, out var joinBody)) { Drop(client, $"expected a JoinRequest envelope, got a '{frame.Code}' {frame.Type} frame"); break; }
                if (joinOpcode != WireOpcode.JoinRequest) { Drop(client, $"expected JoinRequest, got {joinOpcode}"); break; }
                HandleJoin(client, joinBody);
                break;
            case ClientPhase.Joined:
                if (!WireProtocol.TryReadEnvelope(ref frame, out var opcode, out var body))
                { Drop(client, $"expected a match envelope, got a '{frame.Code}' {frame.Type} frame"); break; }
                HandleMatchMessage(client, opcode, body);
                break;
        }
    }

    /// <summary>
    /// First client frame must be serve-ready version negotiation. The reply is accepted or
    /// refused; refused versions close after its outbound frame is flushed.
    /// </summary>
    private void HandleHello(RemoteClient client, in Frame frame)
    {
        var hello = frame.Code == 'H'
            ? WireProtocol.ReadObjectFrame<ClientHello>(in frame) : null;
        if (hello == null)
        {
            Drop(
                client,
                $"expected a 'H' ClientHello object frame, got a '{frame.Code}' {frame.Type} frame");
            return;
        }
        // Only wire version 2 is accepted. A refused hello still gets a full ServerHello, so the
        // client can report the mismatch.
        bool accepted = hello.WireVersion == WireProtocol.Version;
        client.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = accepted,
            Reason = accepted ? null : "server speaks wire version 2",
            WireVersion = WireProtocol.Version,
            SimCoreToken = MatchSimulation.SimCoreToken,
            SimCoreVersion = MatchSimulation.SimCoreVersion,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ServerKind = "match",
            LanOwnerControl = _lanOwner != null,
        }));
        if (!accepted) { client.Connection.CloseAfterFlush(); return; }
        client.Phase = ClientPhase.AwaitingJoin;
    }

    private void HandleJoin(RemoteClient client, ReadOnlyMemory<byte> body)
    {
        var request = WireProtocol.ReadJson<JoinRequest>(body);
        if (request == null) { Drop(client, "JoinRequest body is not valid JSON"); return; }
        if (client.VerifiedSeat is { } verified)
        {
            // A request may leave the user id empty, but if it gives one it must match the
            // verified one. The role must always match.
            if (request.Role != verified.Role || (!string.IsNullOrEmpty(request.TalnodorUserId) &&
                request.TalnodorUserId != verified.UserId))
            { Drop(client, "claimed identity does not match public admission"); return; }
            // The verifier is authoritative; nobody may rename a seat between proof and JoinRequest.
            request = request with
            {
                DisplayName = verified.DisplayName, TalnodorUserId = verified.UserId,
                IdentityKind = "user",
            };
        }
        // Public materialisation is service-owned: an imported challenger may not select or
        // override a class kit, and must arrive with its admitted transfer.
        if (_importStart is not null && request.Role == "challenger" &&
            (client.Transfer is null || request.Loadout is not null)) { Drop(client, "imported admission cannot select or override a class kit"); return; }
        // Everything between "a valid JoinRequest arrived" and "accept" — the master seat, the
        // LAN-owner hand-off, the class + equipment verdict all at once — lives in JoinGate so the
        // transport-free harness drives the identical gate. What stays here is
        // only what a seat grant does to THIS server's own state.
        var report = JoinGate.Evaluate(request, new ServerIdentity(
            WireProtocol.Version, MatchSimulation.SimCoreToken, _scenario.Id, _scenario.Revision,
            // A LAN room reserved for its owner as master keeps the master seat for the grant holder.
            MasterSeatFree: !_clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster) &&
                            (_lanOwner?.IsClaimed != false || _options.LanBootstrap?.Role != "master" || request.LanOwnerGrant != null),
            MatchInProgress: _started || _session.IsFinished,
            OpenSeatsRemaining: _openSeats - _humanSeats.Count - (_lanOwner?.IsClaimed == false &&
                _options.LanBootstrap?.Role == "challenger" && request.LanOwnerGrant == null ? 1 : 0),
            AvailableClasses: _session.Simulation.AvailableClasses));
        if (report.Issues.Count > 0)
        {
            if (TryEncodeJson(WireOpcode.JoinCompatReport, report, out var reportFrame)) client.Connection.Send(reportFrame);
            client.Connection.CloseAfterFlush();
            return;
        }
        // Cleared for each join, so the property only ever describes the most recent join attempt.
        LastJoinSnapshotFailure = null;
        // The initial snapshot is built before any seat state changes, so a refusal leaves no
        // half-seated client behind.
        if (!InitialSnapshotFrame.TryPrepare(
                () => ArenaKeyframe.ToWireBytes(_session.Simulation.BuildSnapshot(includeArenaLayout: true, includeGridSnapshot: false)),
                out var snapshotFrame, out var snapshotFailure))
        {
            LastJoinSnapshotFailure = snapshotFailure;
            _pulse.RecordSkippedFrame();
            LoggingBootstrap.Error(
                $"Initial snapshot refused: code={snapshotFailure.Code} stage={snapshotFailure.Stage} " +
                $"exception={snapshotFailure.ExceptionType ?? "none"} body={snapshotFailure.BodyBytes} " +
                "cap=65536");
            client.Connection.Send(WireProtocol.EncodeJsonEnvelope(
                WireOpcode.JoinCompatReport,
                new JoinCompatReport
                {
                    Issues =
                    [
                        new JoinIssue
                        {
                            Code = snapshotFailure.Code,
                            Message = "The host could not prepare the initial world.",
                            FixHint = "Ask the host to check its initial-snapshot diagnostics and matching game build.",
                        },
                    ],
                }));
            client.Connection.CloseAfterFlush();
            return;
        }
        // The owner grant is checked only after the gate and the snapshot both passed. A refused
        // grant also closes the connection before any seat is assigned.
        if (request.LanOwnerGrant != null)
        {
            if (_options.PublicAdmission != null || _lanOwner is null ||
                !_lanOwner.Accept(request.LanOwnerGrant, request.Role))
            {
                client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinCompatReport,
                    new JoinCompatReport { Issues =
                    [
                        new JoinIssue { Code = "OwnerGrantRefused",
                            Message = "The room host permission was refused.",
                            FixHint = "Create a new LAN room to host." },
                    ] }));
                client.Connection.CloseAfterFlush();
                return;
            }
            client.IsLanOwner = true;
        }
        client.Phase = ClientPhase.Joined;
        client.Role = request.Role;
        // Accepted display name is the normalized one (blank-or-absent displayName fills "Master"
        // or "Challenger N") — what the HUD, match text, and run summary must show, not the raw
        // null/blank the client sent.
        client.DisplayName = SeatIdentity.NormalizeDisplayName(request.DisplayName, request.Role);
        client.Identity = client.VerifiedSeat is { } verifiedSeat
            ? new NormalizedIdentity("user", verifiedSeat.UserId)
            : SeatIdentity.Normalize(request);
        if (client.IsMaster)
        {
            // The master is always seat 0; challengers take ids from 1 to 100.
            client.SeatId = 0;
            // Only the first master join since the last reset arms the deadline, so a second
            // master arriving cannot push it back.
            if (_startDeadlineTick == 0)
                _startDeadlineTick = ServerTick + _startDelayTicks;
            // The lobby waits on the master being seated; Tick() fills MasterCanStart from this.
            _session.Match.Phases.MasterIsSeated = true;
        }
        else
        {
            client.SeatId = NextFreeSeatId();
            // Imported humans get an empty class id; their loadout comes from the import.
            client.ClassId = _importStart is null
                ? ClassCatalog.Resolve(request.Loadout?.ClassId, _session.Simulation.AvailableClasses) : "";
            _humanSeats.Add((client.SeatId, client.DisplayName, client.Identity.TalnodorUserId, client.Identity.Kind));
        }
        if (client.VerifiedSeat is { } publicSeat) _publicParticipants[client.SeatId] = publicSeat;
        Console.WriteLine($"JOIN {client.Role} '{client.DisplayName}' seat={client.SeatId} " +
                          $"{(client.IsMaster ? "" : $"class={client.ClassId} ")}" +
                          $"{(client.Identity.TalnodorUserId is { } gId ? $"talnodor={gId} " : "")}" +
                          $"({client.Connection.RemoteAddress})");
        // Order for the client: JoinAccepted first, then the keyframe, then its HUD.
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinAccepted, new JoinAccepted
        {
            IsLanOwner = client.IsLanOwner,
            CanStartMatch = _lanOwner is null ? client.IsMaster : client.IsLanOwner,
            SeatId = client.SeatId,
            Role = client.Role,
            TickRate = MatchSimulation.TickRate,
            SnapshotEveryTicks = _options.SnapshotIntervalTicks,
            ScenarioId = _scenario.Id,
            ScenarioRevision = _scenario.Revision,
            ScenarioName = _scenario.Name,
            ArenaIndex = _session.World.ArenaIndex,
            ArenaCenterX = _session.World.Arena.CenterX,
            ArenaCenterZ = _session.World.Arena.CenterZ,
            ArenaHalfExtentX = _session.World.Arena.HalfExtentX,
            ArenaHalfExtentZ = _session.World.Arena.HalfExtentZ,
            // The master's ghost radius tracks the keyed ring preset (HUD = truth, canvas obeys).
            TrapGhostRadius = client.IsMaster && _scenario.Traps.Count > 0 ? _scenario.Traps[0].RadiusMeters : 0f,
            CreatorSlots = client.IsMaster ? _session.Match.Triggers.CreatorSlots : Array.Empty<string>(),
            // The palettes go to the master seat only; challengers receive empty lists.
            SpawnPalette = client.IsMaster
                ? _session.Match.Triggers.SpawnPalette.Select(u => u.Key).ToList() : new List<string>(),
            TrapPalette = client.IsMaster
                ? _session.Match.Triggers.TrapPalette.Select(t => t.Kind).ToList() : new List<string>(),
            // The presentation never parses tokens: costs travel alongside keys because the server
            // owns prices AND can tune them per match — the HUD must never hardcode a copy.
            SpawnPaletteCosts = client.IsMaster
                ? Enumerable.Range(0, _session.Match.Triggers.SpawnPalette.Count).Select(_session.Match.Triggers.SpawnPaletteCost).ToList() : new List<int>(),
            TrapPaletteCosts = client.IsMaster
                ? Enumerable.Range(0, _session.Match.Triggers.TrapPalette.Count).Select(_session.Match.Triggers.TrapPaletteCost).ToList() : new List<int>(),
            // Radii travel with the costs: the master's armer ghost must use the matched
            // preset's radius (the ghost lies about where damage lands otherwise), never a constant.
            TrapPaletteRadii = client.IsMaster
                ? _session.Match.Triggers.TrapPalette.Select(trap => trap.RadiusMeters).ToList() : new List<float>(),
            // The roster is how every client learns which kits exist.
            AvailableClasses = _session.Simulation.AvailableClasses,
            // The in-sim obstacles' vertices, computed once — every snapshot consumer
            // (this seat's renderer included) draws the identical outlines.
            Obstacles = _obstacles ??= ArenaObstacles.Inside(
                _session.Simulation.BuildSnapshot(includeArenaLayout: true, includeGridSnapshot: false).ArenaLayout, _session.World.Arena),
            ClassId = client.ClassId,
            TalnodorUserId = client.Identity.TalnodorUserId,
            IdentityKind = client.Identity.Kind,
            IdentityVerified = client.VerifiedSeat is not null,
        }));
        client.Connection.Send(snapshotFrame);
        // False when the connection closed during or before the send.
        client.InitialKeyframeSubmitted = client.Connection.IsOpen;
        _pulse.RecordFrame(ServerFrameKind.Snapshot, snapshotFrame.Length, 1);
        if (TryEncodeJson(WireOpcode.HudState,
                WithPlayerReadout(BuildHud(forMaster: client.IsMaster), client), out var hudFrame))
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
            // Ping is answered within the per-tick input cap: clients measure RTT continuously.
            case WireOpcode.Ping:
                // A malformed Ping body drops the connection, while a well-formed Ping over the
                // budget only counts as a dropped input.
                if (!WirePayloads.TryReadPing(body.Span, out long pingNonce)) { Drop(client, $"Ping body is {body.Length} bytes, expected 8"); break; }
                if (client.InputsThisTick >= MaxInputsPerBatch) { client.DroppedInputs++; break; }
                client.InputsThisTick++;
                client.Connection.Send(WireProtocol.EncodeEnvelope(WireOpcode.Pong, WirePayloads.WritePing(pingNonce)));
                break;

            case WireOpcode.JoinRequest: // a second handshake within the same session — protocol violation
                Drop(client, "a second JoinRequest after the seat was granted");
                break;

            // Lifecycle verb from the designated master seat: close the lobby into the match.
            case WireOpcode.StartMatch:
            {
                // A pre-platform control, not a match action: it receives no server acknowledgement.
                if (_options.PublicAdmission != null) { SendVerbRejected(client, opcode, "PlatformStartRequired", "Start this public match from its funded platform room."); break; }
                // In a LAN room only the owner may start; elsewhere only the master. Any other
                // seat sending this is dropped.
                if (_lanOwner != null ? !client.IsLanOwner : !client.IsMaster)
                {
                    Drop(client, "this seat cannot start the room"); break;
                }
                if (_started) { SendVerbRejected(client, opcode, "AlreadyStarted", "the match has already started"); break; }
                if (!_options.BotsOnly && _humanSeats.Count == 0)
                {
                    // No human to fight and no bots: starting would resolve with nobody
                    // there — an empty race nobody can win. Say so instead of staging a
                    // fake start.
                    if ((_plan?.BotSeatCount ?? 0) == 0 && !_scenario.Challengers.FillWithBots)
                    {
                        SendVerbRejected(client, opcode, "NoOpposition",
                            "nobody would fight — add a bot seat to the room plan, enable " +
                            "challengers.fillWithBots, or wait for a challenger to join");
                        break;
                    }
                    // (With bot seats the master may start without a human and the bots play the match.)
                }
                // Only sets a flag. The start itself, with its remaining checks, happens in the
                // next TryStartMatch.
                _startRequested = true; // the next pass picks it up
                break;
            }

            // Readiness toggle while the match runs (ignored before the start).
            case WireOpcode.SetReady:
            {
                // Readiness before the start is ignored without a reply.
                if (!_started) break;
                if (!WirePayloads.TryReadSetReady(body.Span, out bool ready))
                {
                    Drop(client, $"a malformed {opcode} body");
                    break;
                }
                bool accepted = client.IsMaster
                    ? _session.Match.SetMasterReady(ready)
                    : _session.Match.SetSeatReady(client.SeatId, ready);
                if (!accepted)
                    SendVerbRejected(client, opcode, "PhaseLocked", "nothing to ready for right now");
                // The HUD goes out even after a rejection, so the client's ready toggle is
                // repainted to the server's truth.
                BroadcastHud(onlyIfChanged: false);
                break;
            }

            // Master verbs, each mapped onto its orchestrator entry point.
            case WireOpcode.FireTrigger:
            case WireOpcode.SpawnPlacement:
            case WireOpcode.TrapPlacement:
            case WireOpcode.Possess:
            case WireOpcode.Release:
            case WireOpcode.Steer:
            case WireOpcode.Attack:
                // A challenger sending a master verb is dropped, while a master's malformed body
                // only gets a VerbRejected.
                if (!client.IsMaster) { Drop(client, $"a challenger seat sent the master verb {opcode}"); break; }
                HandleMasterVerb(client, opcode, body.Span);
                break;

            // A challenger's whole control frame: movement, stop/dash, and an optional tagged attack aim.
            case WireOpcode.ChallengerInput:
                if (client.IsMaster) { Drop(client, $"the master seat sent ChallengerInput"); break; }
                if (!_started) break; // a pre-start race on a legitimate client: ignore, not drop
                // The budget is checked before parsing, so frames over it are not validated.
                if (client.InputsThisTick >= MaxInputsPerBatch) { client.DroppedInputs++; break; }
                if (!WirePayloads.TryReadChallengerInput(body.Span,
                        out float moveX, out float moveZ, out var flags, out float taggedAimX, out float taggedAimZ))
                { Drop(client, $"ChallengerInput body is {body.Length} bytes or carries a non-finite value"); break; }
                client.InputsThisTick++;
                _session.World.IssueChallengerMove(client.SeatId, moveX, moveZ,
                    (flags & ChallengerInputFlags.Stop) != 0, (flags & ChallengerInputFlags.Dash) != 0);
                // The tagged aim is used only when its flag is set. Otherwise the aim fields are
                // ignored.
                if (flags.HasFlag(ChallengerInputFlags.TaggedActionWindow))
                    _session.World.IssueChallengerAttack(client.SeatId, taggedAimX, taggedAimZ);
                break;

            // Challenger-only skill cast, validated against the caster's own loadout.
            case WireOpcode.CastSkill:
                if (client.IsMaster) { Drop(client, $"the master seat sent CastSkill"); break; }
                if (!_started) break;
                if (client.InputsThisTick >= MaxInputsPerBatch) { client.DroppedInputs++; break; }
                if (!WirePayloads.TryReadCastSkill(body.Span,
                        out byte slot, out float aimX, out float aimZ))
                { Drop(client, $"CastSkill body is {body.Length} bytes, out of slot range, or non-finite"); break; }
                client.InputsThisTick++;
                _session.World.IssueCastSkill(client.SeatId, slot, aimX, aimZ);
                break;

            default:
                LoggingBootstrap.Debug($"ignoring unhandled opcode {opcode} from {Describe(client)}");
                break;
        }
    }

    /// <summary>
    /// One master verb (spec § "Triggers and possession"): decode the tag-specific body, call the
    /// orchestrator, and answer a rejection with the tag it came in under.
    /// </summary>
    private void HandleMasterVerb(RemoteClient client, WireOpcode opcode, ReadOnlySpan<byte> body)
    {
        // Every master verb, including the ones that never fail later, is rejected outside a
        // running match.
        if (!_started || _session.IsFinished)
        { SendVerbRejected(client, opcode, "MatchNotRunning", "the match is not running"); return; }
        switch (opcode)
        {

        case WireOpcode.FireTrigger:
            {
                if (!WirePayloads.TryReadFireTrigger(body, out byte slot, out float x, out float z))
                { SendVerbRejected(client, opcode, "BadBody", "the trigger body was malformed"); return; }
                var slots = _session.Match.Triggers.CreatorSlots;
                // The slot arrives as a byte, so it is checked against the actual number of
                // creator slots.
                if (slot >= slots.Count)
                { SendVerbRejected(client, opcode, "NoSuchSlot", RejectionText.NoSuchSlot(slot)); return; }
                // The trigger reads the cursor, so it is set before firing.
                _session.Match.Cursor = (x, z);
                var rejection = _session.Match.FireCreatorTrigger(slots[slot], _session.CurrentTick);
                if (rejection != TriggerRejection.None)
                    SendVerbRejected(client, opcode, rejection.ToString(), RejectionText.Describe(rejection));
                break;
            }

            case WireOpcode.Possess:
            {
                if (!WirePayloads.TryReadEntityId(body, out int entityId))
                { SendVerbRejected(client, opcode, "BadBody", "the possess body was malformed"); return; }
                var rejection = _session.Match.TryPossess(entityId, _session.CurrentTick);
                if (rejection != PossessionRejection.None)
                    SendVerbRejected(client, opcode, rejection.ToString(),
                        RejectionText.Describe(rejection, _session.Match.Possession.CooldownRemaining(_session.CurrentTick)));
                break;
            }

            case WireOpcode.Release:
                // The "body holds, never goes autonomous" half is the orchestrator's Release; the
                // simulation-side truth (no AI takes over a vacant entity) is
                // SimCore_LeaveBattlefield_BodyHoldsNeverGoesAutonomous.
                _session.Match.Possession.Release(_session.CurrentTick);
                break;

            case WireOpcode.Steer:
            {
                if (!WirePayloads.TryReadSteer(body, out float dirX, out float dirZ))
                { SendVerbRejected(client, opcode, "BadBody", "the steer body was malformed"); return; }
                _session.Match.Possession.Steer(dirX, dirZ, _session.CurrentTick);
                break;
            }
            case WireOpcode.Attack:
            {
                if (!WirePayloads.TryReadEntityId(body, out int entityId))
                { SendVerbRejected(client, opcode, "BadBody", "the attack body was malformed"); return; }
                _session.Match.Possession.AttackNow(entityId, _session.CurrentTick);
                break;
            }

            case WireOpcode.SpawnPlacement: // identical body, different orchestrator entry
            case WireOpcode.TrapPlacement:
            {
                if (!WirePayloads.TryReadPalettePlacement(body, out int paletteIndex, out float x, out float z))
                { SendVerbRejected(client, opcode, "BadBody", "the placement body was malformed"); return; }
                var rejection = opcode == WireOpcode.SpawnPlacement
                    ? _session.Match.SpawnUnit(paletteIndex, x, z, _session.CurrentTick)
                    : _session.Match.PlaceTrap(paletteIndex, x, z, _session.CurrentTick);
                if (rejection != TriggerRejection.None)
                    SendVerbRejected(client, opcode, rejection.ToString(), RejectionText.Describe(rejection));
                break;
            }
        }
    }

    /// <summary>
    /// Encodes <paramref name="snapshot"/> (or, by default, the session's most recent one) as a real <see cref="WorldStateSnapshotSerializer"/> record and
    /// broadcasts its BYTES — the body that RemoteTransport hands back to the sim verbatim.
    /// No snapshot to send yet — a match that hasn't ticked once —
    /// makes this a no-op: there's no bootstrap frame to fake.
    /// </summary>
    private void BroadcastSnapshot(WorldStateSnapshot snapshot = null)
    {
        snapshot ??= _session.Simulation.LastSnapshot;
        // Also skips the encoding work entirely when nobody is connected.
        if (snapshot == null || _clients.Count == 0) return;
        // Rented arrays may be longer than the record, so only the first length bytes are encoded.
        // The finally returns the buffer even if encoding throws.
        byte[] pooled = WorldStateSnapshotSerializer.ToPooledBytes(snapshot, out int length);
        try
        {
            // Payload bytes fit trivially under the cap, so this never refuses
            // in practice — the branch exists for the same uniformity the HUD path keeps: no call site
            // learns more about encoding than "there is an opcode, a payload, and a destination".
            if (TryEncode(WireOpcode.ServerWorldSnapshot, pooled.AsSpan(0, length), out var frame)) Broadcast(frame, ServerFrameKind.Snapshot);
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(pooled); }
    }

    /// <summary>
    /// <see cref="WireProtocol.TryEncodeEnvelope"/> plus the over-cap accounting every caller needs —
    /// logging and pulse counting live in exactly one place instead of at each send site. Refusing a
    /// frame over the cap is a supportability bug, never a runtime failure: a hot path that threw (or
    /// closed the connection) because one snapshot outgrew the envelope would make the cap an outage,
    /// not a limit.
    /// </summary>
    private bool TryEncode(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        // Over-cap frames are counted and logged here, and callers simply skip the send.
        if (WireProtocol.TryEncodeEnvelope(opcode, body, out frame)) return true;
        _pulse.RecordSkippedFrame();
        LoggingBootstrap.Error($"{opcode} body is {body.Length} bytes, over the 65536-byte " +
                               $"wire cap — frame skipped");
        return false;
    }

    private bool TryEncodeJson<T>(WireOpcode opcode, T message, out byte[] frame)
    {
        if (WireProtocol.TryEncodeJsonEnvelope(opcode, message, out frame, out int bodyBytes)) return true;
        _pulse.RecordSkippedFrame();
        LoggingBootstrap.Error($"{opcode} body is {bodyBytes} bytes, over the 65536-byte " +
                               $"wire cap — frame skipped");
        return false;
    }

    private void BroadcastHud(bool onlyIfChanged)
    {
        if (_clients.Count == 0) return;
        // The signature is stored on forced sends too, so a forced heartbeat also resets the
        // change check.
        int signature = HudChangeSignature();
        if (onlyIfChanged && signature == _lastHudSignature) return;
        _lastHudSignature = signature;
        // The master HUD is encoded lazily and at most once per broadcast, then shared. Each
        // challenger frame is encoded separately because it carries that seat's own readout.
        var masterHud = BuildHud(forMaster: true);
        byte[] encodedMasterHud = null;
        var challengerHud = BuildHud(forMaster: false);
        foreach (var client in _clients)
        {
            if (client.Phase != ClientPhase.Joined) continue;
            if (client.IsMaster)
            {
                if (encodedMasterHud == null
                    && !TryEncodeJson(WireOpcode.HudState, masterHud, out encodedMasterHud))
                    continue; // over the wire cap (unreachable at shipped caps) — frame skipped
                client.Connection.Send(encodedMasterHud);
                _pulse.RecordFrame(ServerFrameKind.Hud, encodedMasterHud.Length, 1);
            }
            else
            {
                if (!TryEncodeJson(WireOpcode.HudState, WithPlayerReadout(challengerHud, client), out var frame))
                    continue; // over the wire cap (unreachable at shipped caps) — frame skipped
                client.Connection.Send(frame);
                _pulse.RecordFrame(ServerFrameKind.Hud, frame.Length, 1);
            }
        }
    }

    private HudState WithPlayerReadout(HudState state, RemoteClient client)
    {
        if (client.IsMaster) return state;
        var presentation = LocalPresentationSnapshot.PlayerSection(
            _session.Simulation.LastSnapshot, client.SeatId);
        // PlayerUiTick is -1 when no snapshot exists yet.
        return state with { PlayerUiSection = presentation, PlayerUiTick = _session.Simulation.LastSnapshot?.Tick ?? -1 };
    }

    /// <summary>
    /// Fields that can change the HUD between heartbeats. Ticks are deliberately NOT part of it (the
    /// match clock ticks every step — including it would defeat the dedup entirely); the full
    /// heartbeat still carries the timer. Roster edits are included so claims/readiness repaint.
    /// </summary>
    private int HudChangeSignature()
    {
        var match = _session.Match;
        var hash = new HashCode();
        hash.Add(match.Phases.Phase);
        hash.Add(match.Waves.WavesCleared);
        hash.Add(match.Possession.PossessedEntityId);
        hash.Add(_session.IsFinished);
        // The latest banner text is compared ordinally, so only an actual text change repaints.
        hash.Add(match.Banners.Count > 0 ? match.Banners[^1] : null, StringComparer.Ordinal);
        hash.Add(match.Traps.Live.Count); // expiries change the count without a banner
        hash.Add(LobbyState(), StringComparer.Ordinal);
        hash.Add(_humanSeats.Count);
        hash.Add(_options.WaitChallengers);
        hash.Add(OpenSeatsRemaining());
        hash.Add(BotSeatCount());
        hash.Add(_pilotedSeats.Count);
        hash.Add(match.Phases.MasterReady);
        hash.Add(match.Phases.ReadySeats);
        // Cast ids and states are included so a cast changing state repaints the HUD even when
        // nothing else moved.
        if (_session.Simulation.LastSnapshot != null)
            foreach (var cast in _session.Simulation.LastSnapshot.SkillCastState.Casts)
            {
                hash.Add(cast.CastId);
                hash.Add((byte)cast.State);
            }
        // Names and classes matter only for the pre-start roster, which BuildLobbyRoster returns
        // as null once the match has started.
        if (!_started)
            foreach (var client in _clients)
                if (client.Phase == ClientPhase.Joined)
                { hash.Add(client.SeatId); hash.Add(client.DisplayName, StringComparer.Ordinal);
                  hash.Add(client.ClassId, StringComparer.Ordinal); }
        return hash.ToHashCode();
    }

    private HudState BuildHud(bool forMaster)
    {
        var match = _session.Match;
        var traps = new List<TrapView>(match.Traps.Live.Count);
        foreach (var trap in match.Traps.Live)
            traps.Add(new TrapView
            {
                Id = trap.Id, Kind = trap.Kind, X = trap.X, Z = trap.Z,
                ArmedAtTick = trap.ArmedAtTick, ExpiresAtTick = trap.ExpiresAtTick,
                RadiusMeters = trap.RadiusMeters, Telegraph = trap.Telegraph,
            });
        var hud = new HudState
        {
            Tick = _session.CurrentTick,
            WaveIndex = match.Waves.CurrentWaveIndex,
            WaveCount = match.Waves.WaveCount,
            WaveState = match.Phases.Phase.ToString(),
            Phase = MatchPhases.ToWireToken(match.Phases.Phase),
            PhaseRemainingTicks = match.Phases.PhaseRemainingTicks(_session.CurrentTick),
            PhaseTotalTicks = match.Phases.PhaseTotalTicks,
            // One number the authority owns — the presentation never forms a delta (Presentation docs/07).
            MatchElapsedTicks = match.StartedAtTick >= 0
                ? Math.Max(0, _session.CurrentTick - match.StartedAtTick) : 0,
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
            Banner = match.Banners.Count > 0 ? match.Banners[^1] : null,
            PossessedEntityId = match.Possession.PossessedEntityId,
            PossessionCooldownTicks = match.Possession.CooldownRemaining(_session.CurrentTick),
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
        // The gameplay skill-cast surface rides the outbound snapshot cadence, so a published HUD can
        // attach its latest snapshot's section directly, with no HudState→simulation dependency.
        if (_session.Simulation.LastSnapshot is { } cast)
            hud = hud with { SkillCastSection = SkillCastWire.Section(cast.SkillCastState), SkillCastTick = cast.Tick };
        // A challenger receives the challenger view of the HUD; the master sees it whole.
        return forMaster ? hud : HudVisibility.ForChallenger(hud);
    }

    /// <summary>Pre-start roster: the humans seated plus, when a shaped room named bots, one
    /// <b>unnamed</b> bot row per planned bot seat carrying its configured class. Null after
    /// Start — live seats are rendered from the world itself.</summary>
    private List<LobbySeatView> BuildLobbyRoster()
    {
        if (_started) return null;
        var rows = new List<LobbySeatView>();
        foreach (var seat in _clients.Where(c => c.Phase == ClientPhase.Joined).OrderBy(c => c.SeatId))
            rows.Add(new LobbySeatView
            {
                SeatId = seat.SeatId, Name = seat.DisplayName,
                ClassId = seat.IsMaster || seat.ClassId.Length == 0 ? null : seat.ClassId,
                IsMaster = seat.IsMaster, Kind = seat.Identity.Kind,
            });
        // Bot rows use seat -1 and the fixed name "bot". They come from the plan, not from the
        // world.
        if (_plan != null)
            // One row per configured bot seat: a second bot seat must not vanish from the roster
            // just because both share a class. None of these carries a name.
            foreach (var seat in _plan.Seats.Where(s => s.Kind == SeatIntentKind.Bot))
                rows.Add(new LobbySeatView
                    { SeatId = -1, Name = "bot", ClassId = seat.ClassId, Difficulty = seat.Difficulty, IsBot = true });
        return rows;
    }

    /// <summary>Ticks until the flat-wait fallback start, or -1 before a master is seated / on manual start.</summary>
    private int LobbyStartRemainingTicks()
    {
        // For example, a deadline of 1500 at ServerTick 1200 gives 300. The value never drops
        // below 0 while the start is still pending.
        if (_started || _startDeadlineTick == 0 || _options.ManualStart) return -1;
        return (int)Math.Max(0, _startDeadlineTick - ServerTick);
    }

    /// <summary>Challenger-seat openings a client could still claim (0 once started).</summary>
    private int OpenSeatsRemaining()
    {
        if (_started) return 0;
        return Math.Max(0, _openSeats - _humanSeats.Count);
    }

    /// <summary>
    /// The bot seats the match runs with: the room plan's count when one was given, else the live
    /// bot seats once started (0 before).
    /// </summary>
    private int BotSeatCount()
    {
        // With a plan the count is fixed before the start; without one it is 0 until the world
        // seats bots.
        if (_plan != null) return _plan.BotSeatCount;
        return _started ? _session.World.Seats.Count(seat => seat.IsBot) : 0;
    }

    /// <summary>
    /// An open seat nobody claimed becomes a challenger bot. A shaped room
    /// (<see cref="RoomSeatPlan"/>) or a non-filling scenario keeps unclaimed seats OPEN.
    /// </summary>
    private bool UnclaimedSeatsBecomeBots() => _plan == null && _scenario.Challengers.FillWithBots;

    /// <summary>
    /// Checks run in priority order. The first state that applies is the one shown to clients.
    /// </summary>
    private string LobbyState()
    {
        if (_started) return null;
        if (_options.BotsOnly) return "starting (bots only)";
        if (_options.PublicAdmission != null && _authorizedPublicSeats is null)
            return "waiting for platform start approval";
        if (_lanOwner != null)
            return _lanOwner.IsClaimed ? "waiting for the room host to start" : "waiting for the room host to join";
        if (!_clients.Any(c => c.Phase == ClientPhase.Joined && c.IsMaster)) return "waiting for the Master to join";
        if (_options.ManualStart && !_startRequested) return $"waiting for the Master to start ({_humanSeats.Count}/{_openSeats} seats)";
        if (!_startRequested && _humanSeats.Count < _options.WaitChallengers)
            return $"waiting for challengers ({_humanSeats.Count}/{_options.WaitChallengers})";
        return "starting…";
    }

    /// <summary>
    /// Exactly one MatchEnded broadcast, the moment the main loop sees the match finished (victory,
    /// utter defeat, or abandonment). Final snapshot first, so late observers still paint the ending.
    /// </summary>
    private void BroadcastEndOnce()
    {
        if (_endBroadcast) return;
        // Set before any sending, so nothing called below can broadcast the end a second time.
        _endBroadcast = true;
        // The final snapshot goes first, so observers can draw the ending before MatchEnded
        // arrives.
        BroadcastSnapshot(_session.Simulation.BuildSnapshot(includeArenaLayout: false));
        // Private rooms settle the configured pot. Public rooms split only the funded pot under
        // the scenario's prize policy.
        var settlement = _options.PublicAdmission == null ? _session.Match.Settle(_options.Pot) :
            PrizeCalculator.ComputePublic(_publicFundedPot, Outcome, _scenario.PrizePolicy,
                _session.World.BuildChallengerResults());
        _settlement = settlement;
        // Completion is recorded before the client settlement message.
        if (_evidence is { } publicEvidence && _options.PublicBootstrap is { } bootstrap)
        {
            // Every challenger with a positive award must have a verified participant entry, or
            // the lookup throws. Amounts beyond int range throw from checked.
            var awards = settlement.Awards.Where(a => a.Amount > 0).Select(a =>
            {
                var participant = _publicParticipants[a.ChallengerId];
                return new PublicMatchAward(participant.SeatId, participant.UserId, checked((int)a.Amount));
            }).ToArray();
            // Completion is written to evidence before MatchEnded goes to clients.
            publicEvidence.Complete(new PublicMatchResult(
                bootstrap.Environment, bootstrap.RoomId, bootstrap.Release, bootstrap.ScenarioHash,
                Outcome.ToString().ToLowerInvariant(), _session.CurrentTick,
                _session.Simulation.LastStateHash.ToString("x16"), checked((int)settlement.Pot), awards,
                checked((int)settlement.ReturnedToMaster), "", DateTimeOffset.UtcNow));
        }
        Console.WriteLine($"OUTCOME {Outcome} waves={_session.Match.Waves.WavesCleared}/{_scenario.Waves.Count} " +
                          $"ticks={_session.CurrentTick} hash={_session.Simulation.LastStateHash:x16}");
        foreach (var award in settlement.Awards)
            Console.WriteLine($"  PRIZE #{award.ChallengerId} {award.Amount} — {award.Reason}");
        Console.WriteLine($"  POT {settlement.Pot} returned={settlement.ReturnedToMaster} " +
                          $"burned={settlement.Burned} balances={settlement.Balances}");
        // The replay-reproduces-this-match chain (CombatCore replay model).
        Console.WriteLine($"  {_identity.ToTranscriptLine()}");
        var resultsBySeat = _session.World.BuildChallengerResults().ToDictionary(result => result.ChallengerId);
        var ended = new MatchEnded
        {
            Outcome = Outcome.ToString(),
            WavesCleared = _session.Match.Waves.WavesCleared,
            Pot = settlement.Pot,
            PilotedSeats = _pilotedSnapshot,
            Awards = settlement.Awards.Select(a =>
            {
                // An award with no matching challenger result gets an empty display name and no
                // user id.
                bool found = resultsBySeat.TryGetValue(a.ChallengerId, out var result);
                return new AwardView
                    { ChallengerId = a.ChallengerId, Amount = a.Amount, Reason = a.Reason,
                      DisplayName = found ? result!.DisplayName : string.Empty,
                      TalnodorUserId = found ? result!.TalnodorUserId : null };
            }).ToList(),
            ReturnedToMaster = settlement.ReturnedToMaster,
            Burned = settlement.Burned,
        };
        if (TryEncodeJson(WireOpcode.MatchEnded, ended, out var frame)) Broadcast(frame);
        // The unconditional HUD carries IsFinished and the outcome, even if the signature was
        // unchanged.
        BroadcastHud(onlyIfChanged: false);
        AnnounceStatus();
    }

    private void Broadcast(byte[] encodedFrame, ServerFrameKind kind = ServerFrameKind.Other)
    {
        int delivered = 0;
        foreach (var client in _clients)
            if (client.Phase == ClientPhase.Joined) { client.Connection.Send(encodedFrame); delivered++; }
        // Records how many joined clients the frame was queued to; connections still in the
        // handshake are not counted.
        _pulse.RecordFrame(kind, encodedFrame.Length, delivered);
    }

    /// <summary>
    /// Rebroadcasts the room's current shape to the room browser. Called on the same edge-triggered
    /// cadence as HUD heartbeats (each start/finish flip, each seat claim/leave, the heartbeat) —
    /// skipped entirely when the lobby runs without an announcer.
    /// </summary>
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
            HumanSeats = _clients.Where(c => c.Phase == ClientPhase.Joined)
                .Select(c => new RoomSeatView { SeatId = c.SeatId, Name = c.DisplayName, Kind = c.Identity.Kind })
                .ToList(),
            OpenSeats = OpenSeatsRemaining(),
            BotSeats = BotSeatCount(),
            Started = _started,
            Finished = _session.IsFinished,
            Outcome = _session.IsFinished ? Outcome.ToString() : null,
        });
    }

    /// <summary>
    /// Drops connections that stopped talking: joined seats past the silence timeout (a hard kill
    /// sends no FIN — the client's input-stall detection is the other half of this story), and
    /// connections that did not finish the handshake within the handshake timeout.
    /// </summary>
    private void DropStaleClients()
    {
        // Both timeouts at zero or below turn the sweep off entirely.
        if (_silenceTimeoutTicks <= 0 && _handshakeTimeoutTicks <= 0) return;
        // Iterates over a copy, so the list can change while clients are dropped.
        foreach (var client in _clients.ToList())
        {
            if (client.Phase == ClientPhase.Joined)
            {
                // A strict comparison, so a seat is dropped only after the timeout has been fully
                // exceeded.
                if (_silenceTimeoutTicks > 0 && ServerTick - client.LastSeenTick > _silenceTimeoutTicks)
                { _pulse.RecordTimeoutDrop(handshake: false); Drop(client, $"silent for {_options.SilenceTimeoutSeconds:0.#}s"); }
            }
            else if (_handshakeTimeoutTicks > 0 && ServerTick - client.ConnectedAtTick > _handshakeTimeoutTicks)
            { _pulse.RecordTimeoutDrop(handshake: true); Drop(client, $"did not finish the handshake within {_options.HandshakeTimeoutSeconds:0.#}s " +
                                                     $"(stuck at {client.Phase})"); }
        }
    }

    private void Drop(RemoteClient client, string reason)
    {
        LoggingBootstrap.Warn($"drop {Describe(client)}: {reason}");
        // Removal from _clients and the seat cleanup happen later in OnClosed, not here.
        client.Connection.Disconnect();
    }

    private int NextFreeSeatId()
    {
        // Gap-filling: the lowest challenger seat id no seated human holds.
        for (int candidate = 1; candidate < 101; candidate++)
            if (!_humanSeats.Any(seat => seat.SeatId == candidate)) return candidate;
        throw new InvalidOperationException("no challenger seat id below 101 is free");
    }

    private static string Describe(RemoteClient client) =>
        client.Phase == ClientPhase.Joined
            ? $"{client.Role} '{client.DisplayName}' seat={client.SeatId} ({client.Connection.RemoteAddress})"
            : $"{client.Phase} ({client.Connection.RemoteAddress})";

    /// <summary>Answers a refused verb with its own tag, a machine-readable code, and a message.</summary>
    private void SendVerbRejected(RemoteClient client, WireOpcode verb, string code, string message)
    {
        LoggingBootstrap.Debug($"refuse {verb} from {Describe(client)}: {code} ({message})");
        client.Connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.VerbRejected,
            new VerbRejected { Verb = verb.ToString(), Code = code, Message = message }));
    }
}
