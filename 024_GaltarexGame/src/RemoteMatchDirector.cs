using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtarex.Net;
using Galtarex.Game;
using Galtarex.Contracts;
using Galtarex.Match;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using Talnodor.Platform.Sdk.Galtarex;
using System.Text.Json;

namespace Galtarex.Game
{
    /// <summary>
    /// The client's whole play surface against a real host: one TCP peer into Galtarex.Host (Framework §3.6).
    ///
    /// It joins as either the master or a challenger, receives the arena geometry and phase palettes in the JoinAccepted, sends one
    /// verb at a time, and renders nothing but the latest :snapshot: once a second it announces it is alive, and
    /// it goes silent the moment the connection drops or the result arrives.
    ///
    /// Why this is one class and not a MatchDirector twin: the host owns the rules, so the client holds no rules to
    /// share. A MatchView backed by a snapshot is all the game world has ever asked for, and everything session-shaped
    /// (the lobby, the pause overlay, the leave chord) is written against that interface, so the remote match reached
    /// the lobby without a second copy of any of it.
    /// </summary>
    public sealed class RemoteMatchDirector : GameObject, IMatchView, IMasterVerbs, IChallengerVerbs
    {
        private static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(1.0);
        public static readonly TimeSpan HandshakeDeadline = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan FirstSnapshotDeadline = TimeSpan.FromSeconds(15);

        private readonly string _role;
        private readonly string _host;
        private readonly int _port;
        private readonly MainThreadDispatcher _dispatcher = new MainThreadDispatcher();
        private volatile PeerConnection? _connection;
        private JoinAccepted? _seat;
        // The latest snapshot is applied on the main thread, so a snapshot that arrives between two frames simply waits
        // for the next Loop instead of racing it. Only the newest one is ever kept: catching up on missed ticks is a
        // replay's business, not a live client's.
        private ReadOnlyMemory<byte>? _pendingSnapshot;
        private HudState _hud = new();
        private string _scenarioId = string.Empty;
        private readonly RemoteSnapshotSource _snapshots = new();
        public BrileTec.Simulation.World.ArenaLayout? ArenaLayout { get; private set; }
        public double LastPingMilliseconds { get; private set; } = -1;
        public double PingMilliseconds { get; private set; } = -1;
        private readonly long[] _pingWindow = new long[PingWindowSamples];
        private int _pingWindowNext, _pingWindowFilled;
        public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;
        private const int PingWindowSamples = 30;
        private const double PingSmoothing = 0.25;
        private volatile string? _failure;
        private readonly CancellationTokenSource _shutdown = new();
        private readonly GaltarexAdmissionTicket? _publicAdmission;
        private readonly GaltarexClient? _publicClient;
        private readonly Guid _startOperation = Guid.NewGuid(), _leaveOperation = Guid.NewGuid();
        private int _starting, _stopped;
        private volatile string? _publicNotice;
        private DateTime _nextPingUtc = DateTime.MinValue;
        private TransientMessage _lastRejection;

        // Read on the UI thread (which paints the HUD) and written by the receive task that decodes frames: once a phase,
        // a stamp of its deadline, which is why every write to it goes through the Phase setter.
        private volatile ConnectionPhase _phase;
        private long _phaseDeadlineUtcTicks;

        /// <summary>Wall-clock budget for the phase we are currently waiting on; a phase with no budget has no watchdog.</summary>
        public ConnectionPhase Phase
        {
            get => _phase;
            private set
            {
                _phase = value;
                // The deadline is written after _phase, with a volatile write, because the UI
                // thread reads the two fields separately. Loop re-checks Phase as well, so a
                // mismatched pair cannot fail a phase that has no budget.
                Volatile.Write(ref _phaseDeadlineUtcTicks,
                    value is ConnectionPhase.Tcp or ConnectionPhase.Handshake ? (DateTime.UtcNow + HandshakeDeadline).Ticks
                  : value is ConnectionPhase.FirstSnapshot ? (DateTime.UtcNow + FirstSnapshotDeadline).Ticks
                  : 0);
            }
        }

        public RemoteMatchDirector(
            string host, int port, string role, string displayName, string classId = "",
            string? talnodorUserId = null, string? identityKind = null,
            GaltarexAdmissionTicket? publicAdmission = null, GaltarexClient? publicClient = null)
            : base("", false)
        {
            Depth = -1000;
            _role = role;
            _host = host;
            _port = port;
            // A ticket without a client, or a client without a ticket, is rejected here. Later
            // code dereferences _publicClient with ! whenever _publicAdmission is set.
            if ((publicAdmission is null) != (publicClient is null))
                throw new ArgumentException("Public play requires both an admission ticket and platform control.");
            _publicAdmission = publicAdmission;
            _publicClient = publicClient;
            Log.Info($"Joining {host}:{port} as {role} '{displayName}'{(classId.Length > 0 ? " (" + classId + ")" : string.Empty)}…");
            // Fire-and-forget: ConnectAsync catches its own exceptions and reports them through
            // Phase and _failure, so nothing awaits this task.
            _ = ConnectAsync(host, port, role, displayName, classId, talnodorUserId, identityKind);
        }

        /// <summary>The seat the server gave us (-1 until JoinAccepted). Master in a 1v1, otherwise the challenger index.</summary>
        public int SeatId => _seat?.SeatId ?? -1;

        /// <summary>True once the join is accepted and play can begin. In a lobby this is also true before the match starts.</summary>
        public bool IsJoined => _seat is not null;

        /// <summary>This client plays the master seat, which is the human behind the verbs.</summary>
        public bool IsMasterSeat => _role == "master";

        /// <summary>True while the connected server is holding a room that has not started; the client shows the roster.</summary>
        public bool InLobby => IsJoined && !IsFinished && _hud.LobbyState is { Length: > 0 };

        public int LobbyOpenSeats => _hud.OpenSeats;
        public int LobbyBotSeats => _hud.BotSeats;
        public bool LobbyUnclaimedBecomeBots => _hud.UnclaimedBecomeBots;
        public IReadOnlyList<LobbySeatView> LobbyRoster => _hud.LobbySeats ?? Array.Empty<LobbySeatView>();
        public IReadOnlyList<PilotedSeatView> PilotedSeats => _hud.PilotedSeats ?? Array.Empty<PilotedSeatView>();

        /// <summary>Worst recent round trip in milliseconds; -1 until the first keepalive is answered.</summary>
        public double PeakPingMilliseconds
        {
            get
            {
                if (_pingWindowFilled == 0) return -1;
                // Starting from 0 is safe because RecordRoundTrip never stores a negative sample.
                long peak = 0;
                for (int i = 0; i < _pingWindowFilled; i++) peak = Math.Max(peak, _pingWindow[i]);
                return peak;
            }
        }

        /// <summary>How many world snapshots have arrived, including any this client chose to skip.</summary>
        public long SnapshotsReceived { get; private set; }

        /// <summary>Snapshots overwritten before the main loop could decode one (the decoder runs at most one per frame).</summary>
        public long SnapshotsCoalesced { get; private set; }

        /// <summary>Bytes received — the downlink side of what DownlinkBytesPerSecondEstimate predicts.</summary>
        public long BytesReceived => _connection?.BytesReceived ?? 0;

        /// <summary>"link 46 ms (peak 80)  ·  3 snapshot(s) skipped": signal AND cost, single line, to the right of the FPS readout.</summary>
        public string? LinkStatusLine
        {
            get
            {
                if (PingMilliseconds < 0) return null;
                string line = $"link {PingMilliseconds:F0} ms (peak {PeakPingMilliseconds:F0})";
                if (SnapshotsCoalesced > 0) line += $"   {SnapshotsCoalesced} snapshot(s) skipped";
                return line;
            }
        }

        public WorldStateSnapshot? Snapshot => _snapshots.Snapshot;
        public SnapshotTimeline Timeline => _snapshots.Timeline;

        // ----- IMatchView: everything the game world and its HUD read, answered from the published JoinAccepted + HudState.

        public int CurrentTick => Snapshot?.Tick ?? Math.Max(0, _hud.Tick);
        public bool IsFinished => _hud.IsFinished;
        public MatchOutcome Outcome => Enum.TryParse<MatchOutcome>(_hud.Outcome, out var outcome) ? outcome : MatchOutcome.None;
        public string? Failure => _failure;

        /// <summary>What the client is waiting on, or the public/lobby notice once running; null after a failure.</summary>
        public string? StatusLine
        {
            get
            {
                // After a failure the status line is suppressed, and Failure carries the message
                // instead.
                if (_failure is not null) return null;
                if (Phase != ConnectionPhase.Running) return ConnectionPhaseText.Describe(Phase, _host, _port);
                return _publicNotice ?? (_hud.LobbyState is { Length: > 0 } lobby ? lobby : null);
            }
        }

        public MatchEnded? Result { get; private set; }
        public string? LastRejection { get => _lastRejection.Value; set => _lastRejection.Set(value, null); }
        public (float X, float Z) Cursor { get; set; }
        public string ScenarioName => _seat?.ScenarioName ?? "connecting…";
        public string ScenarioId => _scenarioId;
        public string ScenarioTheme => string.Empty;
        public int WaveIndex => _hud.WaveIndex;
        public int WaveCount => _hud.WaveCount;
        public string WaveStateText => _hud.WaveState;
        public MatchPhase MatchPhase => MatchPhases.FromWireToken(_hud.Phase);
        public int PhaseRemainingTicks => _hud.PhaseRemainingTicks;
        public int PhaseTotalTicks => _hud.PhaseTotalTicks;
        public int MatchElapsedTicks => _hud.MatchElapsedTicks;
        public bool IsBossWave => _hud.IsBossWave;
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
        public void SendCastSkill(int hotbarSlot, float targetX, float targetZ) =>
            Send(WireProtocol.EncodeEnvelope(
                WireOpcode.CastSkillCommand,
                WirePayloads.WriteCastSkill((byte)hotbarSlot, targetX, targetZ)));

        public string Banner => _hud.Banner;
        public int LiveBossCreatureId => _hud.LiveBossCreatureId;
        public float TrapGhostRadius
        {
            get
            {
                if (ActiveTool != MasterTool.Trap) return 0f;
                if (SelectedPaletteIndex >= 0 && SelectedPaletteIndex < TrapPaletteRadii.Count) return TrapPaletteRadii[SelectedPaletteIndex];
                return _seat?.TrapGhostRadius ?? 0f;
            }
        }
        public void FireTrigger(int slotIndex, float cursorX, float cursorZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.TriggerCommand, WirePayloads.WriteFireTrigger((byte)slotIndex, cursorX, cursorZ)));
        public void Possess(int entityId) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.PossessCommand, WirePayloads.WriteEntityId(entityId)));
        public void Release() => Send(WireProtocol.EncodeEnvelope(WireOpcode.ReleaseCommand, ReadOnlySpan<byte>.Empty));
        public void Steer(float directionX, float directionZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.SteerCommand, WirePayloads.WriteSteer(directionX, directionZ)));
        public void AttackNow(int targetEntityId) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.AttackNowCommand, WirePayloads.WriteEntityId(targetEntityId)));
        public void SpawnUnit(int paletteIndex, float x, float z) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.SpawnUnitCommand, WirePayloads.WritePalettePlacement((byte)paletteIndex, x, z)));
        public void PlaceTrap(int paletteIndex, float x, float z) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.PlaceTrapCommand, WirePayloads.WritePalettePlacement((byte)paletteIndex, x, z)));
        public void SetReady(bool ready) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.SetReadyCommand, WirePayloads.WriteSetReady(ready)));
        public void SendChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackX, float attackZ) =>
            Send(WireProtocol.EncodeEnvelope(WireOpcode.ChallengerInput, WirePayloads.WriteChallengerInput(moveX, moveZ, flags, attackX, attackZ)));
        public void SendStartMatch()
        {
            if (_publicAdmission is null)
            {
                Send(WireProtocol.EncodeEnvelope(WireOpcode.StartMatchCommand, ReadOnlySpan<byte>.Empty));
                return;
            }
            // The CompareExchange lets only one start request be in flight; StartPublicAsync
            // resets _starting in its finally block. Only the master seat may start a public room,
            // so a challenger's call does nothing.
            if (_role == "master" && Interlocked.CompareExchange(ref _starting, 1, 0) == 0)
                _ = StartPublicAsync();
        }

        private async Task StartPublicAsync()
        {
            try
            {
                _publicNotice = "Confirming all funded seats...";
                // The same _startOperation id is reused on every retry, so the platform can
                // recognise a repeated start for this director.
                var response = await _publicClient!.StartAsync(_publicAdmission!.RoomId, _startOperation, _shutdown.Token);
                // On success the notice is cleared so StatusLine falls back to the lobby state. On
                // failure the server's message is shown, or a generic one if it sent none.
                _publicNotice = response.IsSuccess ? null : response.Error?.Message ?? "The match is not ready to start.";
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            finally { Interlocked.Exchange(ref _starting, 0); }
        }

        public override void Loop()
        {
            if (Volatile.Read(ref _stopped) != 0) return;
            _dispatcher.Drain();
            if (_pendingSnapshot is { } frame)
            {
                _pendingSnapshot = null;
                ApplySnapshot(frame.Span);
            }
            var now = DateTime.UtcNow;
            // Pings start only after seating and run at most once per second. The sent
            // Unix-millisecond stamp comes back in the Pong and yields the round trip.
            if (IsJoined && now >= _nextPingUtc)
            {
                _nextPingUtc = now + KeepaliveInterval;
                Send(WireProtocol.EncodeEnvelope(WireOpcode.Ping,
                    WirePayloads.WritePing(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
            }

            // A stamped deadline rather than a watchdog timer: the connect task OWNS Phase until the wire is up and only
            // those three phases are checked here, so there is never a window where two threads can both decide a stall.
            var deadlineTicks = Volatile.Read(ref _phaseDeadlineUtcTicks);
            // Only the three watchdog phases are checked, and the Phase setter stamps a zero
            // deadline for every other phase. So once the wire is Running, Failed or idle, a stale
            // stamp can never fire here.
            if (deadlineTicks != 0 && now.Ticks >= deadlineTicks && Phase is ConnectionPhase.Tcp or ConnectionPhase.Handshake or ConnectionPhase.FirstSnapshot)
            {
                var stage = Phase;
                // Setting Failed also clears the deadline through the setter, so the same stall is
                // reported once and not on every later frame.
                Phase = ConnectionPhase.Failed;
                _failure = $"{ConnectionPhaseText.Describe(stage, _host, _port)} — no answer within " +
                    $"{(stage == ConnectionPhase.FirstSnapshot ? FirstSnapshotDeadline : HandshakeDeadline).TotalSeconds:0}s. " +
                    "The server may be wedged, or it is not a Galtarex match server.";
                Log.Warn(_failure);
                // Disconnecting raises Closed, but Closed keeps this message because it only
                // writes _failure while that is still null.
                _connection?.Disconnect();
            }
        }

        public void Shutdown()
        {
            // The exchange makes Shutdown idempotent. Loop also checks _stopped, so after this it
            // drains nothing and sends no more pings.
            if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
            _shutdown.Cancel();
            _connection?.Dispose();
            _connection = null;
            _pendingSnapshot = null;
            _snapshots.Reset();
            if (_publicAdmission is not null)
                _ = _publicClient!.LeaveAsync(_publicAdmission.RoomId, _leaveOperation, CancellationToken.None);
        }

        public override void Draw()
        {
            // Reading is the whole drawing: the battlefield module (the one that knows how) renders the WorldStateSnapshot, and the
            // host console owns every number. This object paints nothing and registers no draw primitive.
        }

        private async Task ConnectAsync(
            string host, int port, string role, string displayName, string classId, string? talnodorUserId, string? identityKind)
        {
            try
            {
                PeerConnection connection;
                if (_publicAdmission is not null)
                {
                    var identity = Match.MatchIdentity.Load(AppContext.BaseDirectory);
                    var contentBytes = await File.ReadAllBytesAsync(
                        Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json"),
                        _shutdown.Token);
                    using var manifest = JsonDocument.Parse(contentBytes);
                    var installed = _publicAdmission.Release with
                    {
                        SdkVersion = identity.SdkVersion,
                        SimulationToken = Match.MatchSimulation.SimCoreToken,
                        ContentHash = identity.ContentHash,
                        ContentSchemaVersion = identity.ContentSchemaVersion,
                        ContentProtocolVersion = manifest.RootElement.GetProperty("protocolVersion").GetInt32()
                    };
                    // The ticket must match the role, be unexpired, and name the same release as
                    // this install. The release is compared with the SDK, simulation token,
                    // content hash and schema and protocol versions swapped in from local files,
                    // so any mismatch fails before any network connection is made.
                    if (_publicAdmission.Role != role || _publicAdmission.ExpiresUtc <= DateTimeOffset.UtcNow ||
                        !GaltarexContractRules.SameRelease(_publicAdmission.Release, installed))
                        throw new InvalidOperationException("This admission requires an updated client or a fresh ticket.");
                }
                if (_publicAdmission is not null)
                    connection = await PeerConnection.ConnectRelayAsync(_publicAdmission.RelayUri, _publicAdmission.Ticket,
                        _dispatcher, TimeSpan.FromSeconds(10), _shutdown.Token);
                else
                    connection = await PeerConnection.ConnectAsync(host, port, _dispatcher, TimeSpan.FromSeconds(10), _shutdown.Token);
                // Shutdown may have run while the connect was awaited. The new connection was
                // never published to _connection, so it is disposed here.
                if (_shutdown.IsCancellationRequested) { connection.Dispose(); return; }
                // The join is stored, not sent. OnFrame sends it only after the server's hello has
                // been accepted.
                _pendingJoin = new JoinRequest
                {
                    Role = role, DisplayName = displayName,
                    Compat = new JoinCompat { WireVersion = 1, SimCoreToken = MatchSimulation.SimCoreToken },
                    Loadout = role == "challenger" ? new ChallengerLoadout { ClassId = classId } : null,
                    TalnodorUserId = talnodorUserId,
                    IdentityKind = identityKind
                };

                _connection = connection;
                // This is checked again after _connection is published. A Shutdown in between may
                // have already nulled the field, or missed this connection altogether.
                if (_shutdown.IsCancellationRequested)
                {
                    connection.Dispose();
                    _connection = null;
                    return;
                }
                // Handlers are attached before Start so that no frame or close event can arrive
                // unobserved.
                connection.FrameReceived += OnFrame;
                // Every way the wire dies funnels to one place (silence included; Framework §3.6).
                connection.Closed += _ =>
                {
                    // Once a result is in, a close is the normal end of the match and not a
                    // failure.
                    if (IsFinished) return;
                    Phase = ConnectionPhase.Failed;
                    if (_failure is null)
                    {
                        _failure = "Connection lost. The server may have stopped, or dropped this client for silence — restart the client to rejoin.";
                        Log.Warn("Connection lost.");
                    }
                };

                // The Tcp phase is set just before Start, which arms its 10 s deadline at the
                // moment traffic can begin.
                Phase = ConnectionPhase.Tcp;
                connection.Start();
                connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
                Log.Debug($"Connected to {host}:{port}; sent ClientHello v{1}.");
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
            catch (Exception error)
            {
                Phase = ConnectionPhase.Failed;
                _failure = $"Could not reach {host}:{port} — {error.Message}";
                Log.Error($"Connect failed: {error.Message}");
            }
        }

        private JoinRequest? _pendingJoin;

        private void Send(byte[] encodedFrame) => _connection?.Send(encodedFrame);

        private void OnFrame(PeerConnection connection, Frame frame)
        {
            // The hello is a raw 'h' frame and not a match envelope, so it is handled before
            // envelope parsing.
            if (frame.Code == 'h')
            {
                var hello = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
                if (hello is null || !hello.Accepted)
                {
                    Phase = ConnectionPhase.Failed;
                    _failure = hello?.Reason ?? "The server refused the hello.";
                    Log.Warn($"Hello refused: {_failure}");
                }
                else
                {
                    // A server that accepts the hello but reports itself as a battlefield would
                    // never answer the JoinRequest. It is rejected here instead of waiting out the
                    // handshake deadline.
                    if (string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
                    {
                        Phase = ConnectionPhase.Failed;
                        _failure = $"{_host}:{_port} is a battlefield (room directory), not a match server — " +
                            "pick a room from it with --directory, or --join a room's own port.";
                        Log.Warn(_failure);
                        connection.Disconnect();
                        return;
                    }
                    Log.Debug($"Hello accepted: wire v{hello.WireVersion}, sim core {hello.SimCoreVersion}, " +
                              $"scenario {hello.ScenarioId} rev {hello.ScenarioRevision}.");
                    _scenarioId = hello.ScenarioId;
                    Phase = ConnectionPhase.Handshake;
                    // Sending the join from here keeps the order hello, then join. _pendingJoin is
                    // always set before the handlers that can reach this line are attached.
                    if (_pendingJoin is { } join)
                        connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, join));
                }
                return;
            }

            WireOpcode opcode = default;
            ReadOnlyMemory<byte> body = default;
            if (!WireProtocol.TryReadEnvelope(ref frame, ref opcode, ref body))
            {
                Log.Debug($"Ignoring a '{frame.Code}' {frame.Type} frame that is not a match envelope.");
                return;
            }

            switch (opcode)
            {
                case WireOpcode.JoinAccepted:
                    _seat = WireProtocol.ReadJson<JoinAccepted>(body);
                    // Public identity is verified before management calls. The old local control wire retains its
                    // deliberately role-claim development path.
                    if (_publicAdmission is not null && (_seat is null || !_seat.IdentityVerified || _seat.Role != _publicAdmission.Role))
                    {
                        _seat = null;
                        Phase = ConnectionPhase.Failed;
                        _failure = "The public host did not confirm the verified seat.";
                        connection.Disconnect();
                        break;
                    }
                    if (_seat is not null)
                    {
                        Arena = new ArenaGeometry(
                            _seat.ArenaIndex, _seat.ArenaCenterX, _seat.ArenaCenterZ,
                            _seat.ArenaHalfExtentX, _seat.ArenaHalfExtentZ);
                        // Being seated moves the watchdog from the handshake budget to the
                        // first-snapshot budget.
                        Phase = ConnectionPhase.FirstSnapshot;
                        Log.Info($"Seated as {_seat.Role} #{_seat.SeatId} in '{_seat.ScenarioName}' " +
                                 $"(arena {_seat.ArenaIndex}, snapshots every {_seat.SnapshotEveryTicks} tick(s)).");
                    }
                    break;

                case WireOpcode.JoinRejected:
                    var compatReport = WireProtocol.ReadJson<JoinCompatReport>(body);
                    Phase = ConnectionPhase.Failed;
                    _failure = compatReport is not null && compatReport.Issues.Count > 0
                        ? "Join refused:\n" + string.Join('\n', compatReport.Issues.Select(FormatIssue))
                        : "The server refused the join.";
                    foreach (var issue in compatReport?.Issues ?? Array.Empty<JoinIssue>())
                        Log.Warn($"Join refused — {issue.Code}: {issue.Message} ({issue.FixHint})");
                    break;

                case WireOpcode.Snapshot:
                    SnapshotsReceived++;
                    // Unlike SnapshotLatest, this opcode decodes straight away on the receive task
                    // and is never coalesced.
                    ApplySnapshot(body.Span);
                    break;

                case WireOpcode.SnapshotLatest:
                    SnapshotsReceived++;
                    // This runs on the RECEIVE task, not the main loop that decodes. A message arriving while one is
                    // still waiting means the loop fell behind by a whole budgeted frame (it decodes at most one per
                    // frame, or the debugger-era stall this exists to prevent comes straight back), so the waiting one
                    // is dropped: catching up on missed ticks is a replay's business, not a live client's.
                    if (_pendingSnapshot is not null) SnapshotsCoalesced++;
                    // The body is kept as memory, not decoded here. Loop copies the reference out,
                    // clears the slot and decodes it on the main thread, so at most one snapshot
                    // is decoded per frame however many arrive.
                    _pendingSnapshot = body;
                    break;

                case WireOpcode.HudUpdate:
                    // A payload that fails to parse keeps the previous HUD instead of blanking it.
                    _hud = WireProtocol.ReadJson<HudState>(body) ?? _hud;
                    if (_hud.PlayerUiSection is { } playerUi)
                    {
                        // Failing to read player UI fails the whole connection, but any earlier
                        // failure message is kept.
                        try { _snapshots.ReceivePlayerUi(_hud.PlayerUiTick, playerUi, SeatId); }
                        catch (Exception error)
                        {
                            Phase = ConnectionPhase.Failed;
                            if (_failure is null)
                                _failure = $"Could not read player presentation state ({error.GetType().Name}).";
                        }
                    }
                    break;

                case WireOpcode.VerbRejected:
                    var rejected = WireProtocol.ReadJson<VerbRejected>(body);
                    LastRejection = rejected?.Message;
                    if (rejected is not null) Log.Debug($"Verb refused — {rejected.Verb}: {rejected.Code} ({rejected.Message})");
                    break;

                case WireOpcode.MatchEnded:
                    Result = WireProtocol.ReadJson<MatchEnded>(body);
                    if (Result is not null)
                    {
                        LastRejection = null;
                        Log.Info($"Match ended: {Result.Outcome}, {Result.WavesCleared} wave(s) cleared, pot {Result.Pot}.");
                    }
                    break;

                case WireOpcode.ServerNotice:
                    // A notice is the server telling us something instead of dropping us (e.g. a control verb this
                    // scenario rejects, like traps). It is a HINT, not a gameplay verdict, so it goes to the transient HUD
                    // line and the log; it never ends the match or disconnects us.
                    var notice = WireProtocol.ReadJson<ServerNotice>(body);
                    if (notice is not null)
                    {
                        // Notices stay on screen for 12 s. A verb rejection set through
                        // LastRejection carries no expiry.
                        _lastRejection.Set(notice.Message, TimeSpan.FromSeconds(12));
                        Log.Info($"Server notice — {notice.Code}: {notice.Message}");
                    }
                    break;

                case WireOpcode.Pong:
                    if (WirePayloads.TryReadPing(body.Span, out long sentMillis))
                        RecordRoundTrip(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentMillis);
                    break;

                // Traffic the host receives from us; it never comes down the wire.
                case WireOpcode.TriggerCommand:
                case WireOpcode.PossessCommand:
                case WireOpcode.ReleaseCommand:
                case WireOpcode.SteerCommand:
                case WireOpcode.AttackNowCommand:
                case WireOpcode.ChallengerInput:
                case WireOpcode.Ping:
                    break;
            }
        }

        private void ApplySnapshot(ReadOnlySpan<byte> body)
        {
            try
            {
                var state = WorldStateSnapshotSerializer.FromBytes(body);
                _snapshots.Publish(state, Engine.ElapsedSeconds);
                if (state.ArenaLayout is not null) ArenaLayout = state.ArenaLayout;
                // The first successfully decoded snapshot is what moves the client to Running and
                // disarms the watchdog.
                if (Phase == ConnectionPhase.FirstSnapshot) Phase = ConnectionPhase.Running;
            }
            catch (Exception error)
            {
                Phase = ConnectionPhase.Failed;
                // Decode errors end the session rather than skipping the frame, because later
                // snapshots would fail the same way.
                if (_failure is null) _failure = $"Could not read the world snapshot ({error.GetType().Name}). Both ends must run the same build.";
                Log.Error($"Snapshot decode failed: {error.Message}");
            }
        }

        private void RecordRoundTrip(long milliseconds)
        {
            // A negative round trip can only come from clock steps between sending and receiving.
            // It is dropped so it cannot pull down the average or the peak.
            if (milliseconds < 0) return;
            LastPingMilliseconds = milliseconds;
            // This is an exponential moving average with weight 0.25 on the new sample. For
            // example, 40 ms smoothed with a new 80 ms sample gives 40·0.75 + 80·0.25 = 50 ms. The
            // first sample seeds the average directly, because -1 means "no sample yet".
            PingMilliseconds = PingMilliseconds < 0 ? milliseconds : PingMilliseconds * (1.0 - PingSmoothing) + milliseconds * PingSmoothing;
            _pingWindow[_pingWindowNext] = milliseconds;
            // This is a ring of the last 30 samples. _pingWindowFilled stops at 30, so
            // PeakPingMilliseconds scans only the slots that have been written.
            _pingWindowNext = (_pingWindowNext + 1) % PingWindowSamples;
            if (_pingWindowFilled < PingWindowSamples) _pingWindowFilled++;
        }

        private static string FormatIssue(JoinIssue issue) => $"{issue.Message}\n   → {issue.FixHint}";
    }
}
