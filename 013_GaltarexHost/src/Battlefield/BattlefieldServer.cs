using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TalvoVia;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Battlefield;

/// <summary>
/// A listing service. The client keeps a TCP connection to it, asks it “which rooms
/// are open?”, and — if the player asks — “start one of these scenarios for me”.
///
/// It spawns each room as a child process of <c>Galtarex.Host --serve</c>. The
/// coordinator owns nothing about a match: no ticks, no inputs, no score, no
/// world thread.
///
/// That separation is what keeps the world crash-isolated (one room dying takes one
/// room with it, nothing else) and what makes the timeout story simple: a room
/// that hangs does not ANNOUNCE, and an announce silent for
/// <see cref="SilentRoomTicks"/> ticks is treated exactly like a dead process — the handle IS
/// killed — so it releases its ports rather than sitting on them,
/// and a room that never announced at all is reaped at
/// <see cref="AnnounceDeadlineSeconds"/>.
/// </summary>
public sealed partial class BattlefieldServer : IDisposable
{
    /// <summary>Twenty service ticks a second.</summary>
    public const int TicksPerSecond = 20;

    /// <summary>Most rooms one listing reply carries.</summary>
    private const int MaxListedRooms = 64;

    /// <summary>Player connections accepted at once.</summary>
    private const int MaxClients = 32;

    /// <summary>Seconds a child has to import and announce before it is reaped as never started.</summary>
    private const double AnnounceDeadlineSeconds = 10d;

    /// <summary>Seconds a dead room lingers so a cached browser sees why the start collapsed.</summary>
    private const double DeadLingerSeconds = 5d;

    /// <summary>
    /// Silence, in ticks, after which a room is declared dead — twenty seconds
    /// at <see cref="TicksPerSecond"/>.
    /// </summary>
    private const int SilentRoomTicks = 20 * TicksPerSecond;

    private readonly BattlefieldOptions _options;
    private readonly TalvoVia.MainThreadDispatcher _dispatcher = new();
    /// <summary>
    /// Touched only on the service thread.
    /// </summary>
    private readonly List<DirectoryClient> _clients = [];
    private readonly List<RoomRecord> _rooms = [];
    private readonly IRoomProcessGateway _gateway;
    private readonly int _handshakeTimeoutTicks;
    private TcpListener? _listener;
    private int _nextRoomNumber;
    private bool _shutdown;

    public BattlefieldServer(BattlefieldOptions options, IRoomProcessGateway gateway)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        // Zero or a negative timeout disables the handshake drop altogether; DropStaleClients
        // returns at once.
        _handshakeTimeoutTicks = options.HandshakeTimeoutSeconds > 0d
            ? SecondsToTicks(options.HandshakeTimeoutSeconds)
            : 0;
    }

    /// <summary>Ticks since the battlefield started.</summary>
    public long ServerTick { get; private set; }

    /// <summary>The port the listener actually bound — useful when asked for port 0.</summary>
    public int BoundPort { get; private set; }

    /// <summary>Rooms this battlefield knows about, in whatever state — for tests and logs.</summary>
    public int RoomCount => _rooms.Count;

    /// <summary>
    /// Bind the directory port and start accepting. Separate from
    /// <see cref="RunAsync"/> so a caller can learn <see cref="BoundPort"/> before
    /// it starts ticking.
    /// </summary>
    public void Start()
    {
        if (_listener is not null) return; // idempotent — start once
        // Managed mode binds loopback whatever BindAddress says. Otherwise IPAddress.Parse throws
        // on an address it cannot read.
        IPAddress bindAddress = _options.ManagedOnly
            ? IPAddress.Loopback
            : IPAddress.Parse(_options.BindAddress);
        _listener = new TcpListener(bindAddress, _options.Port);
        // The IPv6 wildcard also accepts IPv4, so a child's loopback announce can reach it.
        if (bindAddress.Equals(IPAddress.IPv6Any)) _listener.Server.DualMode = true;
        _listener.Start();
        // Read after Start, so asking for port 0 yields the real port.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Fire-and-forget: exceptions are caught inside AcceptLoopAsync's own try/catch,
        // so nothing unobserved escapes.
        _ = Task.Run(AcceptLoopAsync);
        Console.WriteLine($"BATTLEFIELD listening port={BoundPort} maxRooms={_options.MaxRooms} " +
                          $"linger={_options.RoomLingerSeconds:0.#}s wire=v{WireProtocol.Version}");
        Console.WriteLine($"BATTLEFIELD browse with: Galtarex.Game --directory <this-host>:{BoundPort}");
    }

    /// <summary>Run until <paramref name="ct"/> is cancelled or <c>ExitAfterTicks</c> elapses.</summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        Start();

        // 1000 / 20 gives a 50 ms period.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / TicksPerSecond));
        while (true)
        {
            try
            {
                // Exits on cancellation and also when the timer reports it has stopped.
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // ServerTick has already advanced, so a failed step still counts as a tick.
            try { Step(); }
            catch (Exception ex)
            {
                // A server's loop is the one place an unhandled exception would take
                // everything else with it — log it and keep the directory serving.
                LoggingBootstrap.Error(
                    $"the battlefield tick failed (continuing): {ex}");
            }

            // Zero or below means run until cancelled. With ExitAfterTicks of 3, the loop stops
            // after the third Step.
            if (_options.ExitAfterTicks > 0 && ServerTick >= _options.ExitAfterTicks) break;
        }

        Shutdown();
        return 0;
    }

    /// <summary>
    /// Drive the directory synchronously for a fixed number of ticks, without a timer —
    /// the headless equivalent of <see cref="RunAsync"/> for tests.
    /// </summary>
    public void RunTicks(int ticks)
    {
        Start();
        // Does not shut down, so any children spawned stay alive until Dispose.
        for (int i = 0; i < ticks; i++) Step();
    }

    public void Dispose() => Shutdown();

    /// <summary>
    /// One service-thread tick. Nothing here is allowed to stall behind a child:
    /// a hung child is found by polling its handle, not by waiting on it.
    /// </summary>
    private void Step()
    {
        // The first tick is 1, and announces are handled during this tick's Drain, so a recorded
        // LastAnnounceTick is always at least 1. That is what lets 0 mean "never announced" and
        // lets RemoveAtTick 0 mean "no removal scheduled".
        ServerTick++;

        // Drain first: reads queued during I/O since the last tick are handled
        // before this tick's timeouts and silence sweeps.
        _dispatcher.Drain();
        DropStaleClients();
        SweepPendingRooms();
        SweepSilentRooms();
        // The order matters. A failed spawn is removed before the silence sweep looks at it. A
        // room marked dead this tick cannot also be dropped this tick, because MarkDead sets its
        // removal 100 ticks ahead.
        SweepLingeringRooms();
    }

    private void DropStaleClients()
    {
        if (_handshakeTimeoutTicks <= 0) return;
        // Iterates over a copy so dropping a client cannot disturb the enumeration.
        foreach (DirectoryClient client in _clients.ToList())
        {
            // Strictly greater: with a 100-tick timeout, a client attached at tick 5 is dropped at
            // tick 106.
            if (!client.HelloDone && ServerTick - client.ConnectedAtTick > _handshakeTimeoutTicks)
                Drop(client, $"did not finish the hello within {_options.HandshakeTimeoutSeconds:0.#}s");
        }
    }

    /// <summary>
    /// A room whose announce stream has been silent past the timeout is dead as far as the
    /// directory is concerned, and its process is killed so its ports are actually freed.
    /// The skip is deliberate: spawning is covered by <see cref="SweepPendingRooms"/>,
    /// a finished room's reports stop while its grace period is still counting, and a dead
    /// room is already on its way out — only lobby and running rooms are meant to keep talking.
    /// </summary>
    private void SweepSilentRooms()
    {
        foreach (RoomRecord room in _rooms.ToList())
        {
            if (room.State is "spawning" or "finished" or "dead") continue;
            if (room.LastAnnounceTick == 0) continue; // never announced — the spawn deadline covers it
            // Inclusive at 400 ticks: a room last heard at tick 10 is marked dead at tick 410,
            // twenty seconds later.
            if (ServerTick - room.LastAnnounceTick >= SilentRoomTicks)
            {
                LoggingBootstrap.Warn($"room {room.RoomId}: no announce for " +
                    $"{(ServerTick - room.LastAnnounceTick) / (double)TicksPerSecond:0}s " +
                    "— treating it as dead");
                MarkDead(room, "went silent");
            }
        }
    }

    /// <summary>
    /// Refuses creates whose child never announced or exited before announcing.
    /// A child that announced and then stopped is <see cref="SweepSilentRooms"/>'s case;
    /// this one is the spawn itself being wrong.
    /// </summary>
    private void SweepPendingRooms()
    {
        // Iterates over a copy because DropRoom removes from _rooms.
        foreach (RoomRecord room in _rooms.ToList())
        {
            if (room.State != "spawning") continue;
            bool exited = room.Handle.HasExited;
            // A spawning room stays until its process exits or the deadline tick is reached,
            // whichever comes first.
            if (!exited && ServerTick < room.AnnounceDeadlineTick) continue;

            LoggingBootstrap.Warn($"room {room.RoomId}: the child process " +
                (exited ? "exited before announcing" : "never announced") +
                " — refusing the create");
            room.Creator?.Invoke(Refusal(
                "ROOM_SPAWN_FAILED",
                $"the room process for '{room.RoomName}' " +
                (exited ? "exited before it could report in" : "did not report in"),
                "check the battlefield's log for the room's own output ([room …] lines)"));
            // A failed spawn is removed at once with no linger, unlike a room marked dead.
            DropRoom(room, "spawn failed");
        }
    }

    private void SweepLingeringRooms()
    {
        foreach (RoomRecord room in _rooms.ToList())
        {
            // RemoveAtTick is set only by MarkDead and by the transition to finished.
            if (room.RemoveAtTick == 0 || ServerTick < room.RemoveAtTick) continue;
            DropRoom(room, room.State);
        }
    }

    private void DropRoom(RoomRecord room, string why)
    {
        // Kill and Dispose happen straight away; a room dropped here gets no linger period.
        room.Handle.Kill(); // a process that already exited makes this a no-op
        room.Handle.Dispose(); // release the stdout/stderr pipes — the child is gone either way
        _rooms.Remove(room);
        Console.WriteLine($"ROOM {room.RoomId} dropped ({why})");
    }

    /// <summary>
    /// Stop taking things and look after what we own. Children are killed rather than
    /// left to outlive their coordinator — a room with no directory above it is just a
    /// listener nobody can find.
    /// </summary>
    private void Shutdown()
    {
        // Guards against a second run when Dispose follows RunAsync.
        if (_shutdown) return;
        _shutdown = true;

        foreach (DirectoryClient client in _clients.ToList())
        {
            // The refusal is queued before CloseAfterFlush, so it goes out ahead of the close.
            Send(client.Connection, new RoomDirectoryReply
            {
                Kind = "refused",
                Issues =
                [
                    new JoinIssue
                    {
                        Code = "BATTLEFIELD_STOPPING",
                        Message = "the battlefield is shutting down; its rooms are closing with it",
                        FixHint = "start it again with Galtarex.Host --battlefield, then refresh",
                    },
                ]
            });
        }
        // Rooms are killed before client connections close, so no room outlives this call.
        foreach (RoomRecord room in _rooms.ToList()) DropRoom(room, "battlefield shutting down");
        foreach (DirectoryClient client in _clients.ToList()) client.Connection.CloseAfterFlush();
        // Runs work already queued before the listener stops.
        _dispatcher.Drain();
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptLoopAsync()
    {
        // A local copy keeps the loop on the listener it began with after Shutdown clears the
        // field. Stopping that listener makes the accept throw, which ends the loop.
        TcpListener? listener = _listener;
        if (listener is null) return;
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                break; // stopped
            }

            // The attach runs on the service thread, so the client list is only
            // ever touched there.
            var connection = new PeerConnection(tcp, _dispatcher);
            var client = new DirectoryClient(connection);
            connection.Tag = client;
            // Handlers are attached before Start, so no frame or close can arrive unobserved.
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;

            // The capacity check and the list insert run on the service thread, so _clients is
            // never touched elsewhere.
            _dispatcher.Post(() =>
            {
                if (_clients.Count >= MaxClients)
                {
                    LoggingBootstrap.Warn($"refusing {connection.RemoteAddress}: " +
                        $"{MaxClients} connection slot(s) already in use");
                    // A refused client is never added to _clients, so OnClosed ignores it too.
                    client.Refused = true; // its frames are ignored from here on
                    connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.ServerNotice, new ServerNotice
                    {
                        Code = "LOBBY_FULL",
                        Message = $"the battlefield is full ({MaxClients} connections)",
                    }));
                    connection.CloseAfterFlush();
                    return;
                }
                // The handshake clock starts when the attach runs, not when the socket was
                // accepted.
                client.ConnectedAtTick = ServerTick;
                _clients.Add(client);
            });
            // Reading starts only after the attach has been queued.
            connection.Start();
        }
    }

    private void OnClosed(PeerConnection connection)
    {
        if (connection.Tag is not DirectoryClient client) return;
        // Remove returning false covers refused connections, which were never added, and a
        // repeated Closed; both are ignored.
        if (!_clients.Remove(client)) return;
        RoomRecord? room = client.Room;
        // Only the connection currently bound as the room's announce affects the room.
        if (room is not null && ReferenceEquals(room.Announce, connection))
        {
            // A running room's announce connection can drop while the child keeps
            // ticking, so it is given the chance to re-announce. A lobby whose
            // announce connection drops is treated as gone.
            if (room.State == "running")
            {
                // The wait is bounded by the silence sweep, which counts from the last announce
                // and not from this drop.
                room.Announce = null; // a reconnect rebinds in HandleAnnounce
                LoggingBootstrap.Warn($"room {room.RoomId}: announce connection lost while running — " +
                    $"waiting up to {TicksPerSecond}s for the child to re-announce");
            }
            else if (room.State == "lobby")
            {
                // Spawning, finished and dead rooms are left as they are when their announce
                // connection closes.
                MarkDead(room, "announce connection lost");
            }
        }
    }

    private void MarkDead(RoomRecord room, string why)
    {
        // Idempotent. A second call keeps the first removal tick and does not kill again.
        if (room.State == "dead") return;
        room.State = "dead";
        // DeadLingerSeconds of 5 gives a removal 100 ticks later.
        room.RemoveAtTick = ServerTick + SecondsToTicks(DeadLingerSeconds);
        room.Handle.Kill(); // free the ports; the entry lingers a few seconds so the next listing refresh can see the room is gone
        Console.WriteLine($"ROOM {room.RoomId} dead ({why})");
    }

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        if (connection.Tag is not DirectoryClient client || client.Refused) return;

        // The first frame on any connection must be the hello; anything else drops the client.
        if (!client.HelloDone)
        {
            HandleHello(client, frame);
            return;
        }

        if (!WireProtocol.TryReadEnvelope(frame, out WireOpcode opcode, out ReadOnlyMemory<byte> body))
        {
            Drop(client, $"expected a directory envelope, got a '{frame.Code}' {frame.Type} frame");
            return;
        }

        switch (opcode)
        {
            case WireOpcode.Request:
            {
                RoomDirectoryRequest? request = WireProtocol.ReadJson<RoomDirectoryRequest>(body);
                if (request is null)
                {
                    Drop(client, "RoomDirectoryRequest body is not valid JSON");
                    return;
                }
                // Verbs are matched ordinally and ignore case.
                if (string.Equals(request.Verb, RoomDirectoryVerbs.List, StringComparison.OrdinalIgnoreCase))
                {
                    HandleList(client);
                    return;
                }
                if (string.Equals(request.Verb, RoomDirectoryVerbs.Create, StringComparison.OrdinalIgnoreCase))
                {
                    HandleCreate(client, request.Spec);
                    return;
                }
                if (string.Equals(request.Verb, RoomDirectoryVerbs.Announce, StringComparison.OrdinalIgnoreCase))
                {
                    HandleAnnounce(client, request.Status);
                    return;
                }
                // An unknown verb is refused, but the connection stays open.
                Send(client.Connection, Refusal(
                    "UNKNOWN_VERB",
                    $"'{request.Verb}' is not a directory verb",
                    $"use '{RoomDirectoryVerbs.List}', '{RoomDirectoryVerbs.Create}' or '{RoomDirectoryVerbs.Announce}'"));
                return;
            }
            default:
                // Other opcodes are logged and ignored without dropping the client.
                LoggingBootstrap.Debug($"ignoring unhandled opcode {opcode} from {connection.RemoteAddress}");
                return;
        }
    }

    private void HandleHello(DirectoryClient client, Frame frame)
    {
        // This directory speaks exactly one dialect, so the typed hello's own
        // WireVersion is compared directly.
        ClientHello? hello = frame.Code == 'H'
            ? WireProtocol.ReadObjectFrame<ClientHello>(frame)
            : null;
        if (hello is null)
        {
            Drop(client, $"expected a '{'H'}' ClientHello object frame, " +
                         $"got a '{frame.Code}' {frame.Type} frame");
            return;
        }

        // Only an exact version match is accepted. A mismatch still receives a ServerHello with
        // the reason, then the connection closes.
        bool accepted = hello.WireVersion == WireProtocol.Version;
        client.Connection.Send(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = accepted,
            Reason = accepted ? null : $"server speaks wire version {WireProtocol.Version}",
            WireVersion = WireProtocol.Version,
            SimCoreToken = MatchSimulation.SimCoreToken,
            SimCoreVersion = string.Empty,
            ServerKind = RoomDirectoryVerbs.BattlefieldKind,
            // Owner control is offered unless the battlefield only serves managed rooms.
            LanOwnerControl = !_options.ManagedOnly,
        }));
        if (!accepted)
        {
            client.Connection.CloseAfterFlush();
            return;
        }
        client.HelloDone = true;
    }

    private void HandleList(DirectoryClient client)
    {
        Send(client.Connection, new RoomDirectoryReply
        {
            Kind = RoomDirectoryVerbs.Listing,
            Rooms = new List<RoomDescriptor>(
                _rooms.Take(MaxListedRooms).Select(Describe)),
        });
    }

    private void HandleCreate(DirectoryClient client, RoomCreateSpec spec)
    {
        // A managed battlefield creates rooms only through the platform's room API;
        // a client that says "create" here gets a clean refusal.
        if (_options.ManagedOnly)
        {
            Send(client.Connection, Refusal(
                "MANAGED_ONLY",
                "Only the public worker can create rooms here.",
                "Use the platform room API."));
            return;
        }
        // The reply goes back on the requesting client's own connection.
        CreateRoom(spec, reply => Send(client.Connection, reply), requestedRoomId: null);
    }

    /// <summary>Create the platform's room under its stable id; repeated requests are idempotent.</summary>
    public Task<RoomDirectoryReply> CreateManagedAsync(
        Guid roomId,
        RoomCreateSpec spec,
        CancellationToken cancellationToken)
    {
        // Thrown synchronously, before anything is posted, so no room is created for a non-managed
        // server or an empty id.
        if (!_options.ManagedOnly || roomId == Guid.Empty)
            throw new InvalidOperationException("Managed room creation is unavailable.");
        var result = new TaskCompletionSource<RoomDirectoryReply>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatcher.Post(() =>
        {
            // Cancellation is honoured only before the create starts. Once CreateRoom runs,
            // cancelling just abandons the wait and the room carries on.
            if (cancellationToken.IsCancellationRequested)
            {
                result.TrySetCanceled(cancellationToken);
                return;
            }
            // Ids are compared in "D" form, and SingleOrDefault relies on there being at most one
            // record per id.
            RoomRecord? existing = _rooms.SingleOrDefault(room => room.RoomId == roomId.ToString("D"));
            if (existing is not null)
            {
                // A repeated request gets the current descriptor in whatever state the room is
                // now, and carries no owner grant.
                result.TrySetResult(new RoomDirectoryReply
                {
                    Kind = RoomDirectoryVerbs.Created,
                    Room = Describe(existing),
                });
                return;
            }
            CreateRoom(spec, reply => result.TrySetResult(reply), roomId.ToString("D"));
        });
        // WaitAsync ends the caller's wait on cancellation, but the posted work still runs on the
        // service thread.
        return result.Task.WaitAsync(cancellationToken);
    }

    public Task<IReadOnlyList<RoomDescriptor>> SnapshotAsync(CancellationToken cancellationToken)
    {
        var result = new TaskCompletionSource<IReadOnlyList<RoomDescriptor>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The copy is taken on the service thread, so the caller never reads the live list.
        _dispatcher.Post(() => result.TrySetResult(_rooms.Select(Describe).ToArray()));
        return result.Task.WaitAsync(cancellationToken);
    }

    public async Task<bool> ControlManagedAsync(
        Guid roomId,
        Serve.PublicRoomCommand command,
        CancellationToken cancellationToken)
    {
        // Unlike CreateManagedAsync, this reports failure by returning false instead of throwing.
        if (!_options.ManagedOnly)
            return false;

        var handleTcs = new TaskCompletionSource<RoomProcessHandle?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the lookup runs on the service thread; the control command itself is sent from the
        // caller's context.
        _dispatcher.Post(() => handleTcs.TrySetResult(
            _rooms.SingleOrDefault(room => room.RoomId == roomId.ToString("D"))?.Handle));
        RoomProcessHandle? handle = await handleTcs.Task.WaitAsync(cancellationToken);
        // False for an unknown room id as well as for a command the handle did not deliver.
        return handle is not null && await handle.SendControlAsync(command, cancellationToken);
    }

    /// <summary>
    /// Raised on the dispatcher queue when a managed lobby room's child acknowledges an
    /// import for its own room id and execution.
    /// </summary>
    public event Action<Guid, Serve.PublicImportAcknowledgement>? ImportAcknowledged;

    /// <summary>
    /// The child's command line: the scenario, pot, optional seed and seat plan, and the
    /// identity and address it announces back with.
    /// </summary>
    private List<string> BuildChildArgs(string roomId, string announceToken, RoomCreateSpec spec, RoomSeatPlan plan)
    {
        var args = new List<string>
        {
            "--serve",
            "--port", "0",
            "--scenario", spec.ScenarioName,
            "--pot", spec.Pot.ToString(CultureInfo.InvariantCulture),
        };
        if (spec.Seed is { } seed)
        {
            args.Add("--seed");
            args.Add(seed.ToString(CultureInfo.InvariantCulture));
        }
        if (plan is not null)
        {
            args.Add("--seats");
            args.Add(plan.ToString());
        }
        args.Add("--announce-token");
        args.Add(announceToken);
        // `--manual-start` keeps the match from beginning on its own; `--room-id` is
        // the id the child's announces carry.
        args.Add("--manual-start");
        args.Add("--room-id");
        args.Add(roomId);
        args.Add("--announce-to");
        // A child announces back to this process. Binding the listener to 0.0.0.0/::
        // must not make the announce target non-dialable, so those fall back to
        // loopback; ManagedOnly forces loopback regardless of BindAddress.
        string announceHost = _options.ManagedOnly
            || _options.BindAddress is "0.0.0.0" or "::"
            ? "127.0.0.1"
            : _options.BindAddress;
        args.Add($"{announceHost}:{BoundPort}");
        return args;
    }

    private void HandleAnnounce(DirectoryClient client, RoomStatusReport? status)
    {
        // A missing report or an empty room id drops the connection.
        if (status is null || status.RoomId.Length == 0)
        {
            Drop(client, "an announce with no room id");
            return;
        }
        RoomRecord? room = _rooms.FirstOrDefault(r => r.RoomId == status.RoomId);
        if (room is null)
        {
            // A room this directory did not create (a stale report from an old child,
            // or one that was dropped while it was still starting) is never enrolled.
            // Acknowledging it would leave the reporter believing it is registered
            // while this catalogue can never describe it.
            LoggingBootstrap.Warn($"announce for unknown room '{status.RoomId}' " +
                                  $"from {client.Connection.RemoteAddress} — ignored");
            return;
        }

        // Check identity before enrolling: a wrong token, or a second connection
        // announcing for a room that already has one, is dropped.
        if (!TokenMatches(room, status.Token))
        {
            Drop(client, $"an announce for room '{status.RoomId}' with the wrong token");
            return;
        }
        // A room's announce binding belongs to its first connection. Another connection can bind
        // only after OnClosed clears it.
        if (room.Announce is not null && !ReferenceEquals(room.Announce, client.Connection))
        {
            Drop(client, $"a second announce connection for room '{status.RoomId}'");
            return;
        }

        // A spawning room's first report confirms its create.
        bool confirmsCreate = room.State == RoomDirectoryReply.States.Spawning;
        // Logs a re-bind only for a room past spawning whose binding was cleared and which this
        // connection has not announced for before.
        if (!confirmsCreate && room.Announce is null && client.Room is null)
            Console.WriteLine($"ROOM {room.RoomId} re-announced (announce connection re-bound)");
        room.Announce = client.Connection;
        client.Room = room;
        room.LastReport = status;
        // Every accepted announce restarts the silence clock, whether or not the state changed.
        room.LastAnnounceTick = ServerTick;

        // Finished takes precedence over Started, so a report with both flags set maps to
        // finished.
        string state = status.Finished
            ? RoomDirectoryReply.States.Finished
            : status.Started ? RoomDirectoryReply.States.Running : RoomDirectoryReply.States.Lobby;
        if (room.State != state)
        {
            room.State = state;
            Console.WriteLine($"ROOM {room.RoomId} {state} port={status.Port}" +
                              (status.Outcome is null ? string.Empty : $" outcome={status.Outcome}"));
            if (state == RoomDirectoryReply.States.Finished)
                room.RemoveAtTick = ServerTick + SecondsToTicks(_options.RoomLingerSeconds);
        }

        // The create is answered exactly once and then cleared, so the owner grant is handed out
        // only in this reply.
        if (confirmsCreate && room.Creator is { } reply)
        {
            reply(new RoomDirectoryReply
            {
                Kind = RoomDirectoryVerbs.Created,
                Room = Describe(room),
                LanOwnerGrant = room.OwnerGrant,
            });
            room.Creator = null;
            room.OwnerGrant = null; // the create has been answered; no further confirmation needed
        }
    }

    /// <summary>
    /// Constant-time comparison against the token handed to the child on its command
    /// line. A missing or differing token is rejected; the constant-time comparison
    /// only avoids leaking how much of it matched.
    /// </summary>
    private static bool TokenMatches(RoomRecord room, string? declared)
    {
        if (declared is null) return false;
        // Inputs of different byte lengths compare unequal.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(declared),
            Encoding.UTF8.GetBytes(room.AnnounceToken));
    }

    /// <summary>
    /// A scenario name a client may give must not be usable as a path: no separator,
    /// no traversal, no invalid file name character.
    /// </summary>
    private static bool IsPlainScenarioName(string name)
    {
        // For example, "a/b" is rejected for its separator, and "wave..2" is rejected because it
        // contains "..".
        if (string.IsNullOrWhiteSpace(name)) return false;
        return name.IndexOfAny(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar }) < 0
            && !name.Contains("..", StringComparison.Ordinal)
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// Rounds up, so a timeout is never shorter than asked: 5 s becomes 100 ticks, 2.01 s becomes
    /// ceil(40.2) = 41, and 0.01 s becomes 1.
    /// </summary>
    private static int SecondsToTicks(double seconds) => (int)Math.Ceiling(seconds * TicksPerSecond);

    private static RoomDirectoryReply Refusal(string code, string message, string fixHint)
        => new()
        {
            Kind = RoomDirectoryVerbs.Refused,
            Issues = [new JoinIssue { Code = code, Message = message, FixHint = fixHint }]
        };

    private static void Send(PeerConnection connection, RoomDirectoryReply reply)
    {
        // A reply can outgrow the wire's frame cap; such a reply is not sent, but the
        // skip is logged with the reply's kind and measured size.
        if (WireProtocol.TryEncodeJsonEnvelope(WireOpcode.Reply, reply,
                out byte[] bytes, out int bodyLength))
        {
            connection.Send(bytes);
        }
        else
        {
            LoggingBootstrap.Error(
                $"a {reply.Kind} reply is {bodyLength} bytes, over the {WireProtocol.MaxFrameBodyLength}-byte " +
                "wire cap — reply skipped");
        }
    }

    private void Drop(DirectoryClient client, string reason)
    {
        LoggingBootstrap.Warn($"drop {client.Connection.RemoteAddress}: {reason}");
        client.Connection.Disconnect();
    }

    private static RoomDescriptor Describe(RoomRecord room)
    {
        RoomStatusReport? report = room.LastReport;
        return new RoomDescriptor
        {
            RoomId = room.RoomId,
            RoomName = room.RoomName,
            // A room the child has not enrolled yet has no port to quote.
            Port = report?.Port ?? 0,
            ScenarioId = room.ScenarioId,
            ScenarioRevision = room.ScenarioRevision,
            ScenarioName = room.ScenarioName,
            ScenarioDifficulty = room.ScenarioDifficulty,
            WaveCount = room.WaveCount,
            SeatCount = room.SeatCount,
            OpenSeats = report?.OpenSeats ?? room.Plan?.OpenSeatCount ?? room.SeatCount,
            BotSeats = report?.BotSeats ?? room.Plan?.BotSeatCount ?? 0,
            // Seat 0 is not counted as a seated human.
            HumansSeated = report?.HumanSeats.Count(seat => seat.SeatId != 0) ?? 0,
            Players = report is not null
                ? new List<string>(report.HumanSeats.Select(seat => seat.ListingName))
                : Array.Empty<string>(),
            MasterSeated = report?.MasterSeated ?? false,
            Pot = room.Pot,
            State = room.State,
        };
    }

    /// <summary>
    /// Per-connection state. Room is set only when this connection announces for a room.
    /// </summary>
    private sealed class DirectoryClient(PeerConnection connection)
    {
        public PeerConnection Connection { get; } = connection;
        public bool HelloDone { get; set; }
        public bool Refused { get; set; }
        public long ConnectedAtTick { get; set; }
        public RoomRecord? Room { get; set; }
    }

    /// <summary>
    /// One record per room id, changed only on the service thread.
    /// </summary>
    private sealed class RoomRecord
    {
        public required string RoomId { get; init; }
        public required string RoomName { get; init; }
        public required string ScenarioId { get; init; }
        public required int ScenarioRevision { get; init; }
        public required string ScenarioName { get; init; }
        public required string ScenarioDifficulty { get; init; }
        public required int WaveCount { get; init; }
        public required int SeatCount { get; init; }
        public required RoomSeatPlan Plan { get; init; }
        public required long Pot { get; init; }
        public required RoomProcessHandle Handle { get; init; }
        public required string AnnounceToken { get; init; }
        /// <summary>
        /// Tick of the announce stream's most recent message. <c>0</c> until the first
        /// arrives — the silence sweep skips a room in that window, because a create can
        /// still be waiting inside its spawn deadline and the two checks must not
        /// contradict each other.
        /// </summary>
        public long LastAnnounceTick { get; set; }
        /// <summary>
        /// Cleared once the create has been answered.
        /// </summary>
        public string? OwnerGrant { get; set; }
        public Action<RoomDirectoryReply>? Creator { get; set; }
        public PeerConnection? Announce { get; set; }
        public long AnnounceDeadlineTick { get; init; }
        public string State { get; set; } = RoomDirectoryReply.States.Spawning;
        public RoomStatusReport? LastReport { get; set; }
        /// <summary>
        /// 0 means no removal is scheduled.
        /// </summary>
        public long RemoveAtTick { get; set; }
    }
}
