using TalvoVia;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// A connection to a battlefield host that pushes <see cref="RoomDirectoryRequest"/>
/// announces carrying the match's <see cref="RoomStatusReport"/>.
/// <para><b>Liveness.</b> If the first dial fails the announcer gives up at once.
/// If an established connection drops, it re-dials after 1 s, 2 s … 5 s, five
/// attempts, each failure logged, and re-announces the latest report on
/// reconnect; the match itself is never torn down over a lost listing. After
/// five failures it gives up for the rest of the match with one warning.</para>
/// <para><b>Threads.</b> Connection setup, <see cref="PeerConnection.FrameReceived"/>
/// and <see cref="PeerConnection.Closed"/> run on the dispatcher's thread via
/// <see cref="MainThreadDispatcher.Post(System.Action)"/>.</para>
/// </summary>
public sealed class RoomAnnouncer : IDisposable
{
    /// <summary>Five re-dial attempts at most.</summary>
    public const int MaxReconnectAttempts = 5;

    private readonly string _host;
    private readonly int _port;
    private readonly MainThreadDispatcher _dispatcher;
    /// <summary>
    /// The current link; close events from any older connection are ignored.
    /// </summary>
    private PeerConnection? _connection;
    /// <summary>Reports arriving before the link is live — held once, latest
    /// wins, sent on welcome.</summary>
    private RoomStatusReport? _pending;
    /// <summary>
    /// Latest report ever given, resent after a reconnect so the listing reflects current status.
    /// </summary>
    private RoomStatusReport? _last;
    /// <summary>
    /// Doubles as the back-off in seconds: attempt n waits n s.
    /// </summary>
    private int _reconnectAttempts;
    private bool _live;
    private bool _failed;
    private bool _disposed;

    public RoomAnnouncer(string host, int port, MainThreadDispatcher dispatcher)
    {
        _host = host;
        _port = port;
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Fire-and-forget; failures surface via the dispatcher as Fail or Reconnect.
        _ = ConnectAsync();
    }

    /// <summary>True once the link has given up for the rest of the match;
    /// the match plays out unlisted.</summary>
    public bool Failed => _failed;

    /// <summary>Successive failed re-dial attempts since the link last went
    /// live — <c>0</c> while connected, then 1..<see cref="MaxReconnectAttempts"/>.</summary>
    public int ReconnectAttempts => _reconnectAttempts;

    /// <summary>Push the current match status at the registry. Before the link
    /// is live the latest report is held (earlier ones dropped) and sent once on
    /// welcome; after giving up nothing is sent. A payload past the wire cap is
    /// logged and never sent.</summary>
    public void Announce(RoomStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Once failed or disposed, reports are not even stored.
        if (_failed || _disposed) return;
        _last = report;
        if (!_live)
        {
            _pending = report;
            return;
        }
        if (!WireProtocol.TryEncodeJsonEnvelope(
                WireOpcode.RoomDirectoryRequest,
                new RoomDirectoryRequest { Verb = "announce", Status = report },
                out var frame,
                out var payloadBytes))
        {
            LoggingBootstrap.Error(
                $"room announce body is {payloadBytes} bytes, over the {65536}-byte wire cap — announce skipped");
            return;
        }
        // Null only if the link drops between the live check and here.
        _connection?.Send(frame);
    }

    public void Dispose()
    {
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
    }

    private async Task ConnectAsync(TimeSpan delay = default)
    {
        PeerConnection connection;
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay).ConfigureAwait(false);
            // Checked after the delay so a dispose during back-off stops the re-dial.
            if (_disposed) return;
            connection = await PeerConnection.ConnectAsync(_host, _port, _dispatcher, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _dispatcher.Post(() =>
            {
                // A nonzero attempt count means this was a re-dial, which retries; the first dial
                // gives up at once.
                if (_reconnectAttempts > 0)
                {
                    Reconnect($"re-dial to {_host}:{_port} failed — {error.Message}");
                    return;
                }
                Fail($"could not reach the battlefield at {_host}:{_port} — {error.Message}");
            });
            return;
        }

        _dispatcher.Post(() =>
        {
            // Dispose may race with the connect; the new connection is closed instead of being
            // kept.
            if (_disposed)
            {
                connection.Dispose();
                return;
            }
            _connection = connection;
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            connection.Start();
            // Announces are held until the server's hello reply marks the link live.
            connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        });
    }

    private void OnFrame(PeerConnection connection, Frame frame)
    {
        // Only the first hello matters; every other frame is ignored.
        if (frame.Code != 'h' || _live) return;
        var hello = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
        if (hello is null || !hello.Accepted)
        {
            Fail($"the battlefield at {_host}:{_port} refused the hello: {hello?.Reason ?? "unreadable reply"}");
            connection.Disconnect();
            return;
        }
        // Only a battlefield listens for announces.
        if (!string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
        {
            Fail($"{_host}:{_port} is not a battlefield (kind '{hello.ServerKind ?? "match"}') — "
                 + "announces would be protocol violations there");
            connection.Disconnect();
            return;
        }
        _live = true;
        if (_reconnectAttempts > 0)
        {
            LoggingBootstrap.Info($"room announce: reconnected to {_host}:{_port} after {_reconnectAttempts} attempt(s)");
            _reconnectAttempts = 0;
            // Resends the last report after a reconnect unless a newer one is already pending.
            _pending ??= _last;
        }
        if (_pending is { } pending)
        {
            _pending = null;
            // Goes through Announce so the size cap and logging apply; _live is already true so it
            // sends.
            Announce(pending);
        }
    }

    private void OnClosed(PeerConnection connection)
    {
        // A stale connection closing must not trigger another re-dial.
        if (!ReferenceEquals(connection, _connection)) return;
        Reconnect($"the announce connection to {_host}:{_port} closed");
    }

    private void Reconnect(string reason)
    {
        if (_failed || _disposed) return;
        _live = false;
        _connection?.Dispose();
        _connection = null;
        // Checked before incrementing, so with 5 attempts the sixth failure gives up.
        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            Fail($"{reason}; gave up after {MaxReconnectAttempts} re-dial attempt(s)");
            return;
        }
        _reconnectAttempts++;
        // Delays run 1, 2, 3, 4, 5 s.
        var delay = TimeSpan.FromSeconds(_reconnectAttempts);
        LoggingBootstrap.Warn($"room announce: {reason}; re-dialing in {delay.TotalSeconds:0}s "
                              + $"(attempt {_reconnectAttempts}/{MaxReconnectAttempts})");
        _ = ConnectAsync(delay);
    }

    private void Fail(string reason)
    {
        // Logs once; later failures are silent.
        if (_failed || _disposed) return;
        _failed = true;
        _live = false;
        LoggingBootstrap.Warn($"room announce: {reason}; the match continues unlisted");
    }
}
