/*
 * Client side of a networked match: it opens a connection to a match server, either directly by
 * host and port or through a platform relay when an admission ticket is given, and exposes the
 * server's HUD state and world snapshots to the game's view and verb interfaces. The constructor
 * starts ConnectAsync without awaiting it. Progress is tracked as a ConnectionPhase value whose
 * setter arms a per-phase deadline, and Loop checks that deadline each frame, turning a stall into
 * Failed with a localized message. Loop also drains the dispatcher handed to the connection and,
 * once seated, sends a ping every second; RecordRoundTrip folds each round trip into a smoothed
 * average and a 30-sample peak window. Player verbs encode one envelope each and go out through
 * whatever connection is current. Shutdown runs once: it cancels pending work, disposes the
 * connection, clears presentation state and leaves a public room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

using TalvoVia;
using Talnodor.Platform.Sdk.Galtarex;
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.World;

namespace Galtarex.Game
{
    public sealed partial class RemoteMatchDirector : GameObject, IMatchView, IMasterVerbs, IChallengerVerbs
    {
        /// <summary>
        /// Compared against "master" and "challenger"; it decides IsMasterSeat, who may start a
        /// public match and whether a challenger loadout goes into the join request.
        /// </summary>
        private readonly string _role;
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Volatile because ConnectAsync writes it off the game thread while Send, Loop and
        /// Shutdown read it. While it is null, Send drops frames silently.
        /// </summary>
        private volatile PeerConnection? _connection;
        /// <summary>
        /// Null until the seat message is known; IsJoined, SeatId, the palettes, obstacles and
        /// CanStartMatch all derive from it, with fallbacks while it is null.
        /// </summary>
        private JoinAccepted? _seat;
        /// <summary>
        /// Either both this and _publicClient are set or neither is, which the constructor
        /// enforces; when set, the relay path and platform start/leave calls are used.
        /// </summary>
        private readonly GaltarexAdmissionTicket? _publicAdmission;
        private readonly GaltarexClient? _publicClient;
        private string? _lanOwnerGrant;
        /// <summary>
        /// 0 or 1, taken with CompareExchange so at most one public start request is in flight;
        /// StartPublicAsync's finally block releases it.
        /// </summary>
        private int _starting;
        /// <summary>
        /// One-shot flag: Shutdown flips it with Interlocked.Exchange so a second call does
        /// nothing, and Loop returns early once it is set.
        /// </summary>
        private int _stopped;
        private TransientMessage _lastRejection;
        /// <summary>
        /// Built once the transport is open; ConnectAsync itself sends only the ClientHello.
        /// </summary>
        private JoinRequest? _pendingJoin;
        private HudState _hud = new();
        /// <summary>
        /// HUD states paired with ticks, searched by PresentedHud so the in-match HUD matches the
        /// snapshot being shown rather than the newest one.
        /// </summary>
        private readonly List<HudState> _hudHistory = new();
        private string _scenarioId = string.Empty;
        /// <summary>
        /// MinValue so the first Loop after joining sends a ping immediately.
        /// </summary>
        private DateTime _nextPingUtc = DateTime.MinValue;
        private readonly CancellationTokenSource _shutdown = new();
        /// <summary>
        /// Each director holds one id per operation, so repeated start requests, and the leave
        /// request, always carry the same id.
        /// </summary>
        private readonly Guid _startOperation = Guid.NewGuid();
        private readonly Guid _leaveOperation = Guid.NewGuid();

        private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan HandshakeDeadline = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan FirstSnapshotDeadline = TimeSpan.FromSeconds(15);

        /// <summary>
        /// -1 means no reply has been measured yet.
        /// </summary>
        public double LastPingMilliseconds { get; private set; } = -1;

        /// <summary>
        /// RTT smoothed with the interactive-protocol weighting: average = 3/4 *
        /// avg + 1/4 * sample, so one slow packet moves the readout but does not
        /// own it.
        /// </summary>
        public double PingMilliseconds { get; private set; } = -1;

        // Pings are sampled once a second, so PingWindowSamples is a 30-second
        // window. It must comfortably exceed the slowest plausible reconnect
        // time, because the realistic question is "did we drop just now?" and
        // any shorter window loses that answer before you get to it. And it
        // has to be an actual bound: a single session lasts for hours.
        private const int PingWindowSamples = 30;
        private const double PingSmoothing = 0.25; // new sample's share; weight is 1 - this

        /// <summary>
        /// Ring buffer of raw round-trip samples in milliseconds; the peak is read from here.
        /// </summary>
        private readonly long[] _pingWindow = new long[PingWindowSamples];

        /// <summary>
        /// Slot the next sample overwrites, wrapping from 29 back to 0.
        /// </summary>
        private int _pingWindowNext;
        /// <summary>
        /// Number of valid slots, capped at PingWindowSamples.
        /// </summary>
        private int _pingWindowFilled;

        public double PeakPingMilliseconds
        {
            get
            {
                // -1 before any sample, matching the "not measured" convention of the other ping
                // values.
                if (_pingWindowFilled == 0) return -1;
                long peak = 0;
                // The buffer fills from slot 0, so the first _pingWindowFilled slots are exactly
                // the valid ones; e.g. samples 40, 90, 55 give a peak of 90.
                for (var i = 0; i < _pingWindowFilled; i++) peak = Math.Max(peak, _pingWindow[i]);
                return peak;
            }
        }

        public long SnapshotsReceived { get; private set; }
        /// <summary>
        /// Feeds the "skipped" part of LinkStatusLine, clamped to int for the localized count.
        /// </summary>
        public long SnapshotsCoalesced { get; private set; }

        /// <summary>Bytes received this session.</summary>
        public long BytesReceived => _connection?.BytesReceived ?? 0;

        /// <summary>Live connection statistics, or <c>null</c> before the first measurement.</summary>
        public string? LinkStatusLine =>
            PingMilliseconds < 0
                ? null
                : Loc.T("hud.link", ("ping", Math.Round(PingMilliseconds)), ("peak", Math.Round(PeakPingMilliseconds))) +
                  (SnapshotsCoalesced > 0 ? " · " + Loc.N("hud.link.skipped", (int)Math.Min(int.MaxValue, SnapshotsCoalesced)) : string.Empty);

        private readonly RemoteSnapshotSource _snapshots = new();

        private readonly RemoteSkillCasts _skillCasts = new();

        public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;

        public BrileTec.Simulation.Snapshot.WorldStateSnapshot? Snapshot => _snapshots.Snapshot;

        public SnapshotTimeline Timeline => _snapshots.Timeline;

        public float PresentationSeconds => Engine.ElapsedSeconds;

        public ArenaLayout? ArenaLayout { get; private set; }

        public int CurrentTick
        {
            get
            {
                // Prefers the tick of the snapshot being presented now; with no snapshot yet it
                // falls back to the HUD tick, clamped to 0.
                var sample = Timeline.Presented(Engine.ElapsedSeconds);
                if (sample is not null) return (int)sample.Tick;
                return Math.Max(0, _hud.Tick);
            }
        }

        /// <summary>
        /// Picks the last HUD state in list order whose tick is at or before the presented tick (0
        /// if nothing is presented); with none qualifying it takes the first entry, and with an
        /// empty history the newest _hud. For ticks 10, 20, 30 and a presented tick of 25, it
        /// returns the state for 20.
        /// </summary>
        private HudState PresentedHud =>
            _hudHistory.LastOrDefault(h => h.Tick <= (Timeline.Presented(Engine.ElapsedSeconds)?.Tick ?? 0)) ??
            _hudHistory.FirstOrDefault() ?? _hud;

        public bool IsFinished => PresentedHud.IsFinished;
        /// <summary>
        /// Unrecognized or empty outcome strings map to Undetermined rather than throwing.
        /// </summary>
        public MatchOutcome Outcome => Enum.TryParse<MatchOutcome>(PresentedHud.Outcome, out var o) ? o : MatchOutcome.Undetermined;

        /// <summary>
        /// Several writers leave an earlier value in place, so the first reported cause usually
        /// survives; a timeout in Loop overwrites it.
        /// </summary>
        private volatile string? _failure;
        public string? Failure => _failure;

        // Published by whichever thread owns the failure (the connect task and
        // the poll); read by the loader.
        private volatile string? _publicNotice;
        private volatile ConnectionPhase _phase;
        /// <summary>
        /// UTC ticks of the current phase's deadline; 0 means no deadline is armed. Written and
        /// read with Volatile because phases change on the connect task and are checked in Loop.
        /// </summary>
        private long _phaseDeadlineUtcTicks;

        /// <summary>Where the connection stands. Failure is a value here, not a thrown exception — see ConnectionPhase.</summary>
        public ConnectionPhase Phase
        {
            get => _phase;
            // Handshaking and AwaitingSeat get 10 s, Joining gets 15 s, and every other phase
            // clears the deadline; entering Joining at time t sets it to t + 15 s.
            private set
            {
                _phase = value;
                // Restart the clock on every transition: each phase gets its own
                // deadline, rather than one shared across an arbitrarily long
                // connection.
                Volatile.Write(ref _phaseDeadlineUtcTicks,
                    value is ConnectionPhase.Handshaking or ConnectionPhase.AwaitingSeat
                        ? (DateTime.UtcNow + HandshakeDeadline).Ticks
                        : value == ConnectionPhase.Joining
                            ? (DateTime.UtcNow + FirstSnapshotDeadline).Ticks
                            : 0L);
            }
        }

        /// <summary>Live status line; null once there is nothing to report.</summary>
        public string? StatusLine
        {
            get
            {
                // Once a failure exists the status line steps aside so only the failure is shown.
                if (_failure is not null) return null;
                if (Phase != ConnectionPhase.Connected) return ConnectionPhaseText.Describe(Phase, _host, _port);
                // A pending platform notice, such as the seat confirmation, takes priority over
                // the server's lobby state.
                return _publicNotice ?? (string.IsNullOrEmpty(_hud.LobbyState) ? null : _hud.LobbyState);
            }
        }

        /// <summary>The seat message has arrived. Not to be confused with being able to play: that needs the first snapshot.</summary>
        public bool IsJoined => _seat is not null;

        public int SeatId => _seat?.SeatId ?? -1;
        public bool IsMasterSeat => _role == "master";

        /// <summary>True when this client was admitted through the platform rather than the LAN lobby.</summary>
        public bool IsPublic => _publicAdmission is not null;

        /// <summary>Whether the start button is enabled. The server re-asks at its roll call — this only says whether there could be a reason to press it.</summary>
        public bool CanStartMatch => _seat?.CanStartMatch ?? IsMasterSeat;

        /// <summary>
        /// Being in the lobby requires a seat, an unfinished match and a non-empty lobby state from
        /// the HUD.
        /// </summary>
        public bool InLobby => IsJoined && !IsFinished && !string.IsNullOrEmpty(_hud.LobbyState);

        public int LobbyOpenSeats => _hud.OpenSeats;
        public int LobbyBotSeats => _hud.BotSeats;
        public bool LobbyUnclaimedBecomeBots => _hud.UnclaimedBecomeBots;
        public IReadOnlyList<LobbySeatView> LobbyRoster => _hud.LobbySeats ?? Array.Empty<LobbySeatView>();
        public IReadOnlyList<PilotedSeatView> PilotedSeats => _hud.PilotedSeats ?? Array.Empty<PilotedSeatView>();

        public MatchEnded? Result { get; private set; }

        public string? LastRejection
        {
            get => _lastRejection.Value;
            set => _lastRejection.Set(value, null);
        }

        public (float X, float Z) Cursor { get; set; }

        public string ScenarioName => _seat?.ScenarioName ?? Loc.T("lobby.connecting");
        public string ScenarioId => _scenarioId;
        public string ScenarioTheme => string.Empty;

        public int WaveIndex => PresentedHud.WaveIndex;
        public int WaveCount => PresentedHud.WaveCount;
        public string WaveStateText => PresentedHud.WaveState;
        public MatchPhase MatchPhase => MatchPhases.FromWireToken(PresentedHud.Phase);
        public int PhaseRemainingTicks => PresentedHud.PhaseRemainingTicks;
        public int PhaseTotalTicks => PresentedHud.PhaseTotalTicks;
        public int MatchElapsedTicks => PresentedHud.MatchElapsedTicks;
        public bool IsBossWave => PresentedHud.IsBossWave;

        /// <summary>
        /// Lobby and budget values read the newest HUD, not PresentedHud, because they are not tied
        /// to a presented snapshot.
        /// </summary>
        public bool MasterReady => _hud.MasterReady;
        public int ReadySeats => _hud.ReadySeats;
        public int ReadySeatsNeeded => _hud.ReadySeatsNeeded;
        public int LobbyStartRemainingTicks => _hud.LobbyStartRemainingTicks;
        public int LiveBudgetMax => _hud.LiveBudgetMax;

        public IReadOnlyList<string> SpawnPalette => _seat?.SpawnPalette ?? Array.Empty<string>();
        public IReadOnlyList<string> TrapPalette => _seat?.TrapPalette ?? Array.Empty<string>();
        public IReadOnlyList<int> SpawnPaletteCosts => _seat?.SpawnPaletteCosts ?? Array.Empty<int>();
        public IReadOnlyList<int> TrapPaletteCosts => _seat?.TrapPaletteCosts ?? Array.Empty<int>();
        public IReadOnlyList<float> TrapPaletteRadii => _seat?.TrapPaletteRadii ?? Array.Empty<float>();

        public MasterTool ActiveTool { get; set; }
        public int SelectedPaletteIndex { get; set; }
        public bool PaletteDragActive { get; set; }
        public float MasterTrayWidth { get; set; }

        public IReadOnlyList<ArenaObstacle> Obstacles => _seat?.Obstacles ?? Array.Empty<ArenaObstacle>();

        public int MasterUnits => _hud.MasterUnits;
        public int LiveChallengers => _hud.Challengers;
        public int LiveBudget => _hud.LiveBudget;
        public IReadOnlyList<TrapView> Traps => _hud.Traps ?? Array.Empty<TrapView>();
        public int MaxLiveTraps => _hud.MaxLiveTraps;
        public int PossessedEntityId => _hud.PossessedEntityId;
        public int PossessionCooldownTicks => _hud.PossessionCooldownTicks;

        public IReadOnlyList<string> CreatorSlots => _seat?.CreatorSlots ?? Array.Empty<string>();
        public string SeatRole => _seat?.Role ?? string.Empty;
        public string SeatClassId => _seat?.ClassId ?? string.Empty;

        public string Banner => _hud.Banner;
        public int LiveBossCreatureId => _hud.LiveBossCreatureId;

        public float TrapGhostRadius
        {
            get
            {
                // Only the trap tool shows a ghost; every other tool returns 0.
                if (ActiveTool != MasterTool.Trap) return 0f;
                // An out-of-range selection falls back to the seat's default ghost radius, or 0
                // without a seat; index 1 with radii [2, 3.5] gives 3.5.
                if (SelectedPaletteIndex < 0 || SelectedPaletteIndex >= TrapPaletteRadii.Count)
                    return _seat?.TrapGhostRadius ?? 0f;
                return TrapPaletteRadii[SelectedPaletteIndex];
            }
        }

        /// <summary>
        /// Handed to the connection; work queued through it runs on the game thread when Loop
        /// drains it.
        /// </summary>
        private readonly MainThreadDispatcher _dispatcher = new();

        // The connection step used to happen inside this constructor, so the
        // loader waited on it. The status bar could say connecting, but Android's
        // ANR window is five seconds — an accepted TCP connection that never
        // answers blew straight past it.
        /// <summary>Builds and connects asynchronously, so the first frame can show that it is doing so.</summary>
        public RemoteMatchDirector(string host, int port, string role, string displayName, string classId = "",
            string? talnodorUserId = null, string? identityKind = null,
            GaltarexAdmissionTicket? publicAdmission = null, GaltarexClient? publicClient = null,
            string? lanOwnerGrant = null)
            : base("", false)
        {
            // Behind the loader while it runs, so the lobby's Esc-menu buttons do
            // not show through.
            Depth = -1000;
            _role = role;
            _host = host;
            _port = port;
            // Public play needs both pieces, the ticket for admission and the client for start and
            // leave calls; one without the other is rejected here.
            if ((publicAdmission is null) != (publicClient is null))
                throw new ArgumentException("Public play requires both an admission ticket and platform control.");
            _publicAdmission = publicAdmission;
            _publicClient = publicClient;
            _lanOwnerGrant = lanOwnerGrant;
            Log.Info($"Joining {host}:{port} as {role} '{displayName}'" + (classId.Length > 0 ? $" ({classId})" : string.Empty) + "…");
            // Fire and forget: ConnectAsync catches its own exceptions and reports them through
            // Phase and Failure.
            _ = ConnectAsync(host, port, role, displayName, classId, talnodorUserId, identityKind);
        }

        public void SendCastSkill(int hotbarSlot, float targetX, float targetZ)
        {
            // If the payload cannot be written, nothing is sent.
            if (WirePayloads.TryWriteCastSkill(hotbarSlot, targetX, targetZ, out var payload))
                Send(WireProtocol.EncodeEnvelope(WireOpcode.CastSkill, payload));
        }

        public void FireTrigger(int slotIndex, float cursorX, float cursorZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.FireTrigger, WirePayloads.WriteFireTrigger((byte)slotIndex, cursorX, cursorZ)));

        public void Possess(int entityId) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.Possess, WirePayloads.WriteEntityId(entityId)));

        public void Release() =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.Release, ReadOnlySpan<byte>.Empty));

        public void Steer(float directionX, float directionZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.Steer, WirePayloads.WriteSteer(directionX, directionZ)));

        public void AttackNow(int targetEntityId) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.AttackNow, WirePayloads.WriteEntityId(targetEntityId)));

        public void SpawnUnit(int paletteIndex, float x, float z) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.SpawnUnit, WirePayloads.WritePalettePlacement((byte)paletteIndex, x, z)));

        public void PlaceTrap(int paletteIndex, float x, float z) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.PlaceTrap, WirePayloads.WritePalettePlacement((byte)paletteIndex, x, z)));

        public void SetReady(bool ready) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.SetReady, WirePayloads.WriteSetReady(ready)));

        public void SendChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackX, float attackZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.ChallengerInput, WirePayloads.WriteChallengerInput(moveX, moveZ, flags, attackX, attackZ)));

        public void SendStartMatch()
        {
            // Ignored outside the lobby or when the seat may not start; the server still has the
            // final say.
            if (!InLobby || !CanStartMatch) return;
            // LAN matches start with a single StartMatch frame to the server.
            if (_publicAdmission is null)
            {
                Send(WireProtocol.EncodeEnvelope(WireOpcode.StartMatch, ReadOnlySpan<byte>.Empty));
                return;
            }
            // Public matches start through the platform, only from the master role, and only if no
            // start request is already running.
            if (_role == "master" && Interlocked.CompareExchange(ref _starting, 1, 0) == 0)
                _ = StartPublicAsync();
        }

        private async Task StartPublicAsync()
        {
            try
            {
                // Shown in the status line while the platform confirms seats; cleared on success,
                // or replaced by the platform's error or a generic "not ready" text.
                _publicNotice = Loc.T("notice.confirmingSeats");
                var response = await _publicClient!.StartAsync(_publicAdmission!.RoomId, _startOperation, _shutdown.Token);
                _publicNotice = response.IsSuccess ? null : response.Error?.Message ?? Loc.T("notice.notReadyToStart");
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            finally
            {
                // Released even after an error, so the player can press start again.
                Interlocked.Exchange(ref _starting, 0);
            }
        }

        public override void Loop()
        {
            // After Shutdown nothing runs, not even queued dispatcher work.
            if (Volatile.Read(ref _stopped) != 0) return;
            // Drained first so frames received since the last frame update state before the ping
            // and deadline checks.
            _dispatcher.Drain();

            var now = DateTime.UtcNow;
            if (IsJoined && now >= _nextPingUtc)
            {
                // Scheduled from now rather than from the previous deadline, so a long frame
                // delays pings without causing a burst.
                _nextPingUtc = now + KeepaliveInterval;
                Send(WireProtocol.EncodeEnvelope(WireOpcode.Ping, WirePayloads.WritePing(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
            }

            var deadline = Volatile.Read(ref _phaseDeadlineUtcTicks);
            // Only the three waiting phases can time out; Connected, Failed and the rest have a
            // zero deadline anyway.
            if (deadline != 0 && now.Ticks >= deadline &&
                Phase is ConnectionPhase.Handshaking or ConnectionPhase.AwaitingSeat or ConnectionPhase.Joining)
            {
                var timedOut = Phase;
                Phase = ConnectionPhase.Failed;
                // Reports the limit of the phase that timed out: 15 s while waiting for the first
                // snapshot, 10 s otherwise.
                var seconds = (timedOut == ConnectionPhase.Joining ? FirstSnapshotDeadline : HandshakeDeadline).TotalSeconds;
                _failure = Loc.T("error.conn.timeout", ("address", $"{_host}:{_port}"), ("seconds", Math.Round(seconds)));
                Log.Warn($"{ConnectionPhaseText.Describe(timedOut, _host, _port)} — no answer within {seconds:0}s. " +
                         "The server may be wedged, or it is not a Galtarex match server.");
                // Disconnecting closes the link; the Closed handler then keeps this timeout
                // message because _failure is already set.
                _connection?.Disconnect();
            }
        }

        public void Shutdown()
        {
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            // Cancels an in-progress connect or public start, whose cancellation handlers then
            // stay silent.
            _shutdown.Cancel();
            // Cleared after disposal so Send drops any later verbs.
            _connection?.Dispose();
            _connection = null;
            _snapshots.Reset();
            _skillCasts.Reset();
            _hudHistory.Clear();
            if (_publicAdmission is not null)
                _ = _publicClient!.LeaveAsync(_publicAdmission.RoomId, _leaveOperation, default);
        }

        public override void Draw()
        {
        }

        private async Task ConnectAsync(string host, int port, string role, string displayName, string classId,
            string? talnodorUserId, string? identityKind)
        {
            try
            {
                // A public ticket is checked against this client before any network traffic.
                var admission = _publicAdmission;
                if (admission is not null)
                {
                    // One component on both sides of the comparison, never
                    // hand-maintained lists that drift.
                    var identity = MatchIdentity.Load(AppContext.BaseDirectory, 0ul, null);
                    var manifestBytes = await File.ReadAllBytesAsync(
                        Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json"),
                        _shutdown.Token);
                    using var doc = JsonDocument.Parse(manifestBytes);
                    // Copies the ticket's release and overwrites the build-specific fields with
                    // this client's values, so SameRelease compares the ticket against what this
                    // client actually is.
                    var release = admission.Release with
                    {
                        SdkVersion = identity.SdkVersion,
                        SimulationToken = MatchSimulation.SimCoreToken,
                        ContentHash = identity.ContentHash,
                        ContentSchemaVersion = identity.ContentSchemaVersion,
                        ContentProtocolVersion = doc.RootElement.GetProperty("protocolVersion").GetInt32(),
                    };
                    // Rejects a ticket issued for another role, one already expired, or one whose
                    // release differs from this build.
                    if (admission.Role != role ||
                        admission.ExpiresUtc <= DateTimeOffset.UtcNow ||
                        !GaltarexContractRules.SameRelease(admission.Release, release))
                    {
                        Phase = ConnectionPhase.Failed;
                        _failure = Loc.T("error.conn.admission");
                        Log.Warn("The admission ticket does not match this client's release, role or time window.");
                        return;
                    }
                }

                // Relay when a ticket exists, direct TCP otherwise; both give up after 10 s or on
                // shutdown.
                var connection = _publicAdmission is not null
                    ? await PeerConnection.ConnectRelayAsync(_publicAdmission.RelayUri, _publicAdmission.Ticket,
                        _dispatcher, TimeSpan.FromSeconds(10), _shutdown.Token)
                    : await PeerConnection.ConnectAsync(host, port, _dispatcher, TimeSpan.FromSeconds(10), _shutdown.Token);
                // Shutdown may have happened while the connect was awaited; the new connection is
                // disposed and not published.
                if (_shutdown.IsCancellationRequested)
                {
                    connection.Dispose();
                    return;
                }
                _pendingJoin = new JoinRequest
                {
                    LanOwnerGrant = _lanOwnerGrant,
                    Compat = new JoinCompat
                    {
                        WireVersion = 2,
                        SimCoreToken = MatchSimulation.SimCoreToken,
                    },
                    Role = role,
                    DisplayName = displayName,
                    Loadout = role == "challenger" ? new ChallengerLoadout { ClassId = classId } : null,
                    TalnodorUserId = talnodorUserId,
                    IdentityKind = identityKind,
                };
                // Published before the second check: if Shutdown ran before this line it could not
                // dispose the connection, so the check below does.
                _connection = connection;
                if (_shutdown.IsCancellationRequested)
                {
                    connection.Dispose();
                    _connection = null;
                    return;
                }
                connection.FrameReceived += OnFrame;
                // A connection closing after the match finished is normal and not reported;
                // otherwise it marks failure, keeping an earlier cause such as a timeout.
                connection.Closed += _ =>
                    {
                        if (IsFinished) return;
                        Phase = ConnectionPhase.Failed;
                        if (_failure is null)
                        {
                            _failure = Loc.T("error.conn.lost");
                            Log.Warn("Connection lost: the server stopped, or dropped this client for silence.");
                        }
                    };
                // Set before Start so the handshake deadline is armed before any frame can arrive.
                Phase = ConnectionPhase.Handshaking;
                connection.Start();
                connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }));
                Log.Debug($"Connected to {host}:{port}; sent ClientHello v{2}.");
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                // Leaving during a connect is not a failure to report.
            }
            catch (Exception ex)
            {
                Phase = ConnectionPhase.Failed;
                _failure = Loc.T("error.conn.unreachable", ("address", $"{host}:{port}"));
                Log.Error($"Connect to {host}:{port} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// No-op while there is no connection.
        /// </summary>
        private void Send(byte[] encodedFrame) => _connection?.Send(encodedFrame);

        private void ApplySnapshot(ReadOnlySpan<byte> body)
        {
            try
            {
                // Skill casts are attached to the decoded snapshot before it is published with the
                // current presentation time.
                var snapshot = _skillCasts.Attach(
                    BrileTec.Simulation.Snapshot.WorldStateSnapshotSerializer.FromBytes(body));
                _snapshots.Publish(snapshot, Engine.ElapsedSeconds);
                // A snapshot without a layout keeps the previous layout.
                if (snapshot.ArenaLayout is not null)
                    ArenaLayout = snapshot.ArenaLayout;
                // The first snapshot is what makes the client playable, so it ends the Joining
                // phase.
                if (Phase == ConnectionPhase.Joining)
                    Phase = ConnectionPhase.Connected;
            }
            catch (Exception ex)
            {
                // Any decode error fails the connection; an earlier failure message is kept.
                Phase = ConnectionPhase.Failed;
                if (_failure is null)
                    _failure = Loc.T("error.conn.badData");
                Log.Error("Snapshot decode failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void RecordRoundTrip(long milliseconds)
        {
            // Negative round trips are discarded.
            if (milliseconds < 0) return;
            LastPingMilliseconds = milliseconds;
            // The first sample seeds the average; after that, an average of 40 and a sample of 80
            // give 0.75 × 40 + 0.25 × 80 = 50.
            PingMilliseconds = PingMilliseconds < 0
                ? milliseconds
                : PingMilliseconds * (1 - PingSmoothing) + milliseconds * PingSmoothing;
            _pingWindow[_pingWindowNext] = milliseconds;
            // After slot 29 the index wraps to 0 and the oldest sample is overwritten.
            _pingWindowNext = (_pingWindowNext + 1) % PingWindowSamples;
            if (_pingWindowFilled < PingWindowSamples) _pingWindowFilled++;
        }
    }
}
