using TalvoVia;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The match's announce uplink: one outbound connection that registers this match with the
/// battlefield, sends a fresh status report whenever it should change, and re-dials with a bounded
/// backoff if the battlefield goes away — until the five-attempt budget is spent.
/// </summary>
public sealed class RoomAnnouncer : IDisposable
{
    /// <summary>
    /// The re-dial budget before the announcer abandons the match's room listing. Five attempts
    /// at the 1 s/2 s/3 s/4 s/5 s backoff is ~15 s of directory outage — past that the listing is
    /// stale regardless, and the match keeps running unlisted (discoverability never gates sessions).
    /// </summary>
    public const int MaxReconnectAttempts = 5;

    private readonly string _host;
    private readonly int _port;
    private readonly MainThreadDispatcher _dispatcher;
    private PeerConnection? _connection;
    private RoomStatusReport? _pending;
    private RoomStatusReport? _last;
    private int _reconnectAttempts;
    private bool _live;
    private bool _failed;
    private bool _disposed;

    /// <summary>
    /// The directory target is fixed for the match's life: the dial worker reads only the
    /// arguments the constructor captures.
    /// </summary>
    public RoomAnnouncer(string host, int port, MainThreadDispatcher dispatcher)
    {
        _host = host;
        _port = port;
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // The first dial starts immediately and is not awaited. Its outcome arrives through
        // dispatcher posts.
        _ = ConnectAsync();
    }

    /// <summary>True once the 5-attempt re-dial budget is spent; the match continues unlisted.</summary>
    public bool Failed => _failed;

    /// <summary>Re-dial attempts consumed against the budget; resets once the directory is reconnected.</summary>
    public int ReconnectAttempts => _reconnectAttempts;

    /// <summary>
    /// Queue this report for the directory. The latest report always wins while disconnected —
    /// it flushes on the hello acceptance — and every later call sends immediately.
    /// </summary>
    public void Announce(RoomStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (_failed || _disposed)
        {
            return;
        }

        // Kept even when the report is sent, so that a re-dial can replay the latest status.
        _last = report;
        if (!_live)
        {
            _pending = report;
            return;
        }

        // If the envelope exceeds the wire cap, the report is skipped but stays in _last. A later
        // reconnect will then try to send it again.
        if (WireProtocol.TryEncodeJsonEnvelope(
                WireOpcode.RoomDirectoryRequest,
                new RoomDirectoryRequest { Verb = "announce", Status = report },
                out byte[] frame,
                out int size))
        {
            _connection?.Send(frame);
            return;
        }

        LoggingBootstrap.Error(
            $"room announce body is {size} bytes, over the 65536-byte wire cap — announce skipped");
    }

    public void Dispose()
    {
        // Set first so that pending dials and posted callbacks see it and stop.
        _disposed = true;
        _connection?.Dispose();
        _connection = null;
    }

    private async Task ConnectAsync(TimeSpan delay = default)
    {
        PeerConnection connection;
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }

            // Disposal during the backoff delay cancels the dial.
            if (_disposed)
            {
                return;
            }

            connection = await PeerConnection.ConnectAsync(_host, _port, _dispatcher, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failure is handled on the main thread. When no attempts have been used yet, the
            // failure ends announcing at once. Failed re-dials count against the budget instead.
            _dispatcher.Post(() =>
            {
                if (_reconnectAttempts > 0)
                {
                    Reconnect($"re-dial to {_host}:{_port} failed — {exception.Message}");
                }
                else
                {
                    Fail($"could not reach the battlefield at {_host}:{_port} — {exception.Message}");
                }
            });
            return;
        }

        _dispatcher.Post(() =>
        {
            // Disposal can happen between connecting and this post. In that case the new
            // connection is closed rather than kept.
            if (_disposed)
            {
                connection.Dispose();
                return;
            }

            _connection = connection;
            connection.FrameReceived += OnFrame;
            connection.Closed += OnClosed;
            connection.Start();
            connection.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = WireProtocol.Version }));
        });
    }

    // Main thread (dispatcher post).
    private void OnFrame(PeerConnection connection, Frame frame)
    {
        // Only the hello reply matters here. Once live, every incoming frame is ignored.
        if (frame.Code != 'h' || _live)
        {
            return;
        }

        ServerHello? hello = WireProtocol.ReadObjectFrame<ServerHello>(ref frame);
        if (hello is null || !hello.AgreesWithCurrentWire)
        {
            // A null reply gives "unreadable reply", and a refusal gives its own reason. An
            // accepted reply on another wire version names that version.
            string reason = hello is null || !hello.Accepted
                ? (hello?.Reason ?? "unreadable reply")
                : $"wire version {hello.WireVersion} does not match 2";
            // Fail runs before Disconnect, so the resulting close finds _failed set and does not
            // re-dial.
            Fail($"the battlefield at {_host}:{_port} refused the hello: {reason}");
            connection.Disconnect();
            return;
        }

        if (!string.Equals(hello.ServerKind, "battlefield", StringComparison.OrdinalIgnoreCase))
        {
            Fail($"{_host}:{_port} is not a battlefield (kind '{hello.ServerKind ?? "match"}') — " +
                 "announces would be protocol violations there");
            connection.Disconnect();
            return;
        }

        // Set before the flush so that Announce sends the report instead of queuing it again.
        _live = true;
        if (_reconnectAttempts > 0)
        {
            LoggingBootstrap.Info($"room announce: reconnected to {_host}:{_port} after {_reconnectAttempts} attempt(s)");
            // The budget refills only once a hello is accepted. A connection that closes before
            // that keeps counting.
            _reconnectAttempts = 0;
            // After a re-dial, flush the current status (the latest report always
            // wins; an announce the supervisor made while disconnected was
            // already queued as the pending flush).
            _pending ??= _last;
        }

        RoomStatusReport? pending = _pending;
        if (pending is not null)
        {
            // Cleared first. Announce, now live, sends without touching _pending.
            _pending = null;
            Announce(pending);
        }
    }

    // Main thread (dispatcher post).
    private void OnClosed(PeerConnection connection)
    {
        // A connection that Reconnect has already dropped no longer matches the field. Its close
        // is ignored rather than spending another attempt.
        if (!ReferenceEquals(connection, _connection))
        {
            return; // A superseded connection tearing down; the live one reconnects on its own close.
        }

        Reconnect($"the announce connection to {_host}:{_port} closed");
    }

    // Main thread.
    private void Reconnect(string reason)
    {
        if (_failed || _disposed)
        {
            return;
        }

        // No longer live, so announces made during the backoff are queued as pending.
        _live = false;
        _connection?.Dispose();
        _connection = null;

        // Checked before incrementing: five re-dials are made, and the sixth trigger gives up.
        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            Fail($"{reason}; gave up after {MaxReconnectAttempts} re-dial attempt(s)");
            return;
        }

        _reconnectAttempts++;
        // Attempt n waits n seconds: 1, 2, 3, 4 and 5 s, 15 s in total.
        TimeSpan backoff = TimeSpan.FromSeconds(_reconnectAttempts);
        LoggingBootstrap.Warn($"room announce: {reason}; re-dialing in {backoff.TotalSeconds:0}s " +
                              $"(attempt {_reconnectAttempts}/{MaxReconnectAttempts})");
        _ = ConnectAsync(backoff);
    }

    // Main thread.
    private void Fail(string reason)
    {
        if (_failed || _disposed)
        {
            return;
        }

        // This state is terminal: nothing clears _failed, and from here on Announce and Reconnect
        // return early.
        _failed = true;
        _live = false;
        LoggingBootstrap.Warn($"room announce: {reason}; the match continues unlisted");
    }
}
