/*
 * Dials a room-directory endpoint from a background task, sends a client hello, and unlocks
 * listing and room-creation requests only after the server's hello passes its checks. Connect
 * starts an async dial tagged with a generation number. ConnectAsync, the Closed handler and
 * Dispose compare that number under the _lifecycle lock, so a stale or post-dispose dial drops its
 * connection. The dispatcher handed to the connection is drained in Pump, which also enforces the
 * handshake deadline. Replies are cached in Rooms, CreatedRoom and LastRefusal for the caller to
 * poll.
 */
using System.Threading;
using TalvoVia;
using Galtarex.Contracts;

namespace Galtarex.Net;

/// <summary>
/// Off-thread client for a battlefield's discovery port.
/// Dial and handshake behind the render thread, ask for the listing, cache what came back.
/// The battlefield also takes room creation, and the created room or the refusal
/// rides the same reply.
/// </summary>
public sealed class RoomDirectoryClient : IRoomDirectory, IDisposable
{
    public static readonly TimeSpan DefaultHandshakeDeadline = TimeSpan.FromSeconds(10);

    public string? ExpectedSimCoreToken { get; init; }

    private readonly string _host;
    private readonly int _port;
    private readonly MainThreadDispatcher _dispatcher = new();
    private readonly object _lifecycle = new();
    private readonly CancellationTokenSource _lifetime = new();

    private volatile PeerConnection? _connection;
    /// <summary>
    /// Set by Connect and cleared only on dial failure or close, so after a successful dial Connect
    /// does nothing until the connection closes.
    /// </summary>
    private volatile bool _dialInFlight;
    private volatile ConnectionPhase _phase = ConnectionPhase.Idle;
    private volatile string? _failure;
    /// <summary>
    /// Zero means no deadline is armed. It is written under the lock in ConnectAsync but read in
    /// Pump without it, hence the Volatile calls.
    /// </summary>
    private long _handshakeDeadlineUtcTicks;
    /// <summary>
    /// Bumped by Connect and Dispose; each dial captures its value, and a later mismatch marks that
    /// dial as stale.
    /// </summary>
    private int _generation;
    private bool _disposed;

    public IReadOnlyList<RoomDescriptor> Rooms { get; private set; } = Array.Empty<RoomDescriptor>();
    public IReadOnlyList<JoinIssue> LastRefusal { get; private set; } = Array.Empty<JoinIssue>();

    public RoomDirectoryClient(string host, int port, TimeSpan? handshakeDeadline = null)
    {
        _host = host;
        _port = port;
        HandshakeDeadline = handshakeDeadline ?? DefaultHandshakeDeadline;
    }

    public ConnectionPhase Phase
    {
        get => _phase;
        private set => _phase = value;
    }

    public string? Failure => _failure;

    public string StatusLine => _failure ?? ConnectionPhaseText.Describe(Phase, _host, _port);

    /// <summary>Bumps on every delivered listing.</summary>
    public int ListingVersion { get; private set; }

    /// <summary>The room a create answer announced, until it is consumed. Null otherwise.</summary>
    public RoomDescriptor? CreatedRoom { get; private set; }

    /// <summary>The LAN owner grant of the created room, until it is consumed with the room.</summary>
    public string? CreatedOwnerGrant { get; private set; }

    /// <summary>What the battlefield's hello said about LAN owner grants.</summary>
    public bool SupportsLanOwnerControl { get; private set; }

    public string Host => _host;

    /// <summary>Throws out the last create refusal.</summary>
    public void ClearRefusal() => LastRefusal = Array.Empty<JoinIssue>();

    /// <summary>Dials the directory. A second call while a dial is still running does nothing.</summary>
    public void Connect()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            if (_dialInFlight) return;
            // Any previous connection is dropped before redialling, so at most one connection is
            // stored at a time.
            _connection?.Dispose();
            _connection = null;
            _failure = null;
            _dialInFlight = true;
            Phase = ConnectionPhase.Connecting;

            // For example, the first Connect captures 1; if Dispose runs before the dial finishes,
            // _generation becomes 2 and ConnectAsync disposes the connection it just opened.
            var generation = ++_generation;
            _ = ConnectAsync(generation);
        }
    }

    public void Pump()
    {
        _dispatcher.Drain();

        var deadlineTicks = Volatile.Read(ref _handshakeDeadlineUtcTicks);
        // Returns when no deadline is armed or the phase has left Handshaking; the deadline is not
        // cleared on going Live, so this phase check is what stops it firing later.
        if (deadlineTicks == 0 || Phase != ConnectionPhase.Handshaking) return;
        // With the default 10-second deadline armed at time T, the first Pump at or after T+10s
        // reports the timeout.
        if (DateTime.UtcNow.Ticks < deadlineTicks) return;

        // Zeroed before disconnecting so the timeout is reported only once.
        Volatile.Write(ref _handshakeDeadlineUtcTicks, 0);
        Phase = ConnectionPhase.Failed;
        _failure = $"{_host}:{_port} accepted the connection but never answered the hello — " +
                   "it may be wedged, or it is not a Galtarex battlefield. Press [R] to retry.";
        // If Closed fires afterwards, it keeps this message because Phase is already Failed.
        _connection?.Disconnect();
    }

    public TimeSpan HandshakeDeadline { get; }

    /// <summary>Asks once for the directory. False — and nothing sent — unless the hello has landed.</summary>
    public bool RequestListing() => SendVerb(new RoomDirectoryRequest { Verb = "list" });

    /// <summary>Asks the battlefield to host a room from these settings. Same gate as listing.</summary>
    public bool CreateRoom(RoomCreateSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // The old refusal is cleared first, so any refusal present after this call arrived in a
        // later reply.
        LastRefusal = Array.Empty<JoinIssue>();
        return SendVerb(new RoomDirectoryRequest { Verb = "create", Spec = spec });
    }

    public void ConsumeCreatedRoom()
    {
        CreatedRoom = null;
        CreatedOwnerGrant = null;
    }

    public void Dispose()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            _lifetime.Dispose();

            // Makes any in-flight dial and the current connection's Closed handler see a
            // mismatched generation and ignore their results.
            _generation++;
            _connection?.Dispose();
            _connection = null;
        }
    }

    private bool SendVerb(RoomDirectoryRequest request)
    {
        // Listing and creation are refused until the hello has been accepted and the phase is
        // Live.
        if (Phase != ConnectionPhase.Live || _connection is null) return false;
        _connection.Send(WireProtocol.EncodeJsonEnvelope(WireOpcode.RoomDirectoryRequest, request));
        return true;
    }

    private async Task ConnectAsync(int generation)
    {
        try
        {
            // The dial uses a fixed 10-second timeout separate from HandshakeDeadline, and
            // Dispose's cancellation of _lifetime aborts it.
            var connection = await PeerConnection.ConnectAsync(
                _host,
                _port,
                _dispatcher,
                TimeSpan.FromSeconds(10),
                _lifetime.Token);

            lock (_lifecycle)
            {
                if (_disposed || generation != _generation)
                {
                    connection.Dispose();
                    return;
                }

                _connection = connection;
                // The handlers are attached and the deadline armed before Start and the hello, so
                // they are in place before traffic begins.
                connection.FrameReceived += OnFrame;
                connection.Closed += _ =>
                {
                    if (_disposed || generation != _generation) return;
                    _dialInFlight = false;
                    if (Phase != ConnectionPhase.Failed)
                    {
                        Phase = ConnectionPhase.Failed;
                        // ??= keeps a more specific message already set, such as a hello refusal.
                        _failure ??= $"Lost the battlefield at {_host}:{_port}.";
                    }
                };

                Volatile.Write(ref _handshakeDeadlineUtcTicks, (DateTime.UtcNow + HandshakeDeadline).Ticks);
                Phase = ConnectionPhase.Handshaking;
                connection.Start();
                connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = WireProtocol.Version }));
            }
        }
        catch (Exception)
        {
            // Catches every failure, including cancellation; once disposed or superseded it
            // returns without touching state.
            lock (_lifecycle)
            {
                if (_disposed || generation != _generation) return;
                _dialInFlight = false;
                Phase = ConnectionPhase.Failed;
                _failure = $"No battlefield answered at {_host}:{_port}.\n" +
                           "Press [P] to play locally right now, or start 'Host Battlefield.bat' (it sits beside the game) to host rooms here.";
            }
        }
    }

    /// <summary>A hello, then envelopes — and a reply is a listing, a creation or a refusal, told apart by its kind.</summary>
    private void OnFrame(PeerConnection connection, Frame frame)
    {
        // Frames from a replaced connection, or arriving after Dispose, are dropped.
        if (_disposed || !ReferenceEquals(connection, _connection)) return;

        // A frame coded 'h' is the server hello; every other frame is treated as an opcode
        // envelope.
        if (frame.Code == 'h')
        {
            var hello = WireProtocol.ReadObjectFrame<ServerHello>(frame);
            if (hello is null || !hello.Accepted)
            {
                Phase = ConnectionPhase.Failed;
                _failure = hello?.Reason ?? "The battlefield refused the hello.";
                connection.Disconnect();
                return;
            }

            // The server kind is compared case-insensitively; any other kind, or a missing one, is
            // refused.
            if (!string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
            {
                Phase = ConnectionPhase.Failed;
                _failure = $"{_host}:{_port} is a match server, not a battlefield — " +
                           "join it directly with --join, or point --directory at a 'Galtarex.Host --battlefield' address.";
                connection.Disconnect();
                return;
            }

            var expectedToken = ExpectedSimCoreToken;
            // The build token is checked only when ExpectedSimCoreToken is non-empty, and then
            // must match exactly.
            if (!string.IsNullOrEmpty(expectedToken) &&
                !string.Equals(expectedToken, hello.SimCoreToken, StringComparison.Ordinal))
            {
                Phase = ConnectionPhase.Failed;
                _failure = "This directory hosts a different SDK build. Stop your old development server or " +
                           "use the same release on both ends.";
                connection.Disconnect();
                return;
            }

            SupportsLanOwnerControl = hello.LanOwnerControl;
            Phase = ConnectionPhase.Live;

            // The first listing is requested as soon as the connection goes Live.
            RequestListing();
            return;
        }

        if (!WireProtocol.TryReadEnvelope(frame, out var opcode, out var payload)) return;
        if (opcode != WireOpcode.RoomDirectoryReply) return;
        var reply = WireProtocol.ReadJson<RoomDirectoryReply>(payload);
        if (reply is null) return;

        // Unknown kinds are ignored and leave all cached state as it was.
        switch (reply.Kind)
        {
            case "listing":
                Rooms = reply.Rooms ?? Array.Empty<RoomDescriptor>();
                // Bumped on every listing, so a caller can notice a fresh listing even if its
                // rooms are unchanged.
                ListingVersion++;
                break;

            case "created":
                // Held until ConsumeCreatedRoom; a second "created" reply overwrites the
                // unconsumed one.
                CreatedRoom = reply.Room;
                CreatedOwnerGrant = reply.LanOwnerGrant;
                break;

            case "refused":
                // A null issue list is stored as empty, so LastRefusal is never null.
                LastRefusal = reply.Issues ?? Array.Empty<JoinIssue>();
                break;
        }
    }
}
