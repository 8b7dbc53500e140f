/*
 * Opens one relay-peer session over a caller-supplied stream or a TCP socket, sends an HMAC-signed
 * handshake frame and waits for the server's ack. `ConnectAsync` fails if no ack arrives within
 * `HandshakeTimeout`. A background receive loop reads framed envelopes. It raises snapshot,
 * command and ack events and records the latest tick, which outbound commands then carry. All
 * sends build a `GameCommandEnvelopeV2` or handshake payload, wrap it in a `LockstepEnvelope`
 * frame and write it under one lock. An instance admits once, and any connect failure tears the
 * session down before rethrowing.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Talnodor.Aldeto.Bridge.Hmac;
using Talnodor.Aldeto.Bridge.Instances;
using Talnodor.Aldeto.Bridge.Requests;
using Talnodor.Aldeto.Bridge.Wire;

namespace Talnodor.Aldeto.Bridge;

/// <summary>Relay-peer connection.</summary>
/// <remarks>
/// After <see cref="ConnectAsync"/> the SDK sends a signed peer handshake (v2) frame and waits for a conclusive
/// ack. Success is surfaced as <see cref="HandshakeAck"/> and <see cref="HandshakeAckReceived"/>; a rejection,
/// a close before the ack or a timeout throws <see cref="AldetoPeerHandshakeException"/>.
/// <see cref="PeerHandshake.Extra"/> carries caller-supplied metadata.
/// </remarks>
public sealed class AldetoPeerConnection : IAldetoBridgeClient, IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names. The handshake is hashed and sent with these same
    /// options, so the signed JSON and the sent JSON share one shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AldetoBridgeOptions _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Copied to an array at construction, so later changes to the options collection do not reach
    /// the handshake.
    /// </summary>
    private readonly string[] _capabilities;
    /// <summary>
    /// Keys compare case-insensitively and values are cloned, so they stay usable after the
    /// caller's JsonDocument is disposed.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _handshakeExtra;
    private TcpClient? _client;
    private Stream? _stream;
    private readonly Func<CancellationToken, Task<Stream>>? _connectStream;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// The receive loop completes this with the first ack, or faults it with a ConnectionClosed
    /// exception when the loop ends first.
    /// </summary>
    private TaskCompletionSource<PeerHandshakeAck>? _handshakeAckTcs;
    /// <summary>
    /// Incremented per frame and truncated to 16 bits by NextSequence.
    /// </summary>
    private int _sequence;
    private int _commandId;
    /// <summary>
    /// Written by the receive loop thread and read by the send methods, which stamp it on outbound
    /// commands.
    /// </summary>
    private volatile int _lastTick;
    /// <summary>
    /// Serializes SendFrameAsync so that concurrent senders never interleave frame bytes or
    /// sequence numbers.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AldetoPeerConnection(
        AldetoBridgeOptions options,
        TimeProvider? clock = null,
        Func<CancellationToken, Task<Stream>>? connectStream = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = clock ?? TimeProvider.System;
        _connectStream = connectStream;
        // A null Capabilities collection is rejected here, not treated as empty.
        _capabilities = options.Capabilities?.ToArray()
            ?? throw new ArgumentException("Capabilities are required.", nameof(options));
        // At most 16 capabilities are allowed, each non-blank and at most 128 characters, with no
        // ordinal duplicates. For example, ["move","move"] fails, while ["move","Move"] passes.
        if (_capabilities.Length > 16 ||
            _capabilities.Any(static value => string.IsNullOrWhiteSpace(value) || value.Length > 128) ||
            _capabilities.Distinct(StringComparer.Ordinal).Count() != _capabilities.Length)
            throw new ArgumentException("Peer capabilities exceed their bounded contract.", nameof(options));
        // Because keys ignore case, extras "Tag" and "tag" collide and TryAdd below fails.
        _handshakeExtra = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Extra keys matching any of these handshake field names, in any case, are rejected.
        var reserved = new[]
        {
            "role", "kid", "unixSeconds", "protocolVersion", "instanceType",
            "instanceSeed", "contentHash", "sdkVersion", "capabilities", "signature",
        };
        // HandshakeExtra must be non-null, even if empty, and hold at most 16 entries.
        if (options.HandshakeExtra is null || options.HandshakeExtra.Count > 16)
            throw new ArgumentException("Peer handshake metadata exceeds its bounded contract.", nameof(options));
        foreach (var entry in options.HandshakeExtra)
        {
            // A key fails if it is blank, longer than 128 characters, reserved or a
            // case-insensitive duplicate, or if its value is Undefined.
            if (string.IsNullOrWhiteSpace(entry.Key) ||
                entry.Key.Length > 128 ||
                reserved.Contains(entry.Key, StringComparer.OrdinalIgnoreCase) ||
                entry.Value.ValueKind == JsonValueKind.Undefined ||
                !_handshakeExtra.TryAdd(entry.Key, entry.Value.Clone()))
            {
                throw new ArgumentException("Peer handshake metadata contains an invalid or reserved field.", nameof(options));
            }
        }
        // The size check uses the serialized UTF-8 form, so 16 short keys can still fail if their
        // values are large.
        if (JsonSerializer.SerializeToUtf8Bytes(_handshakeExtra, JsonOptions).Length > 8192)
            throw new ArgumentException("Peer handshake metadata exceeds its byte budget.", nameof(options));
    }

    public event EventHandler<SnapshotReceivedEventArgs>? SnapshotReceived;

    public event EventHandler<PeerCommandReceivedEventArgs>? RtsFrameReceived;

    public event EventHandler<PeerDisconnectedEventArgs>? Disconnected;

    /// <summary>Raised once the server's v2 handshake ack lands (also exposed via <see cref="HandshakeAck"/>).</summary>
    public event EventHandler<PeerHandshakeAckReceivedEventArgs>? HandshakeAckReceived;

    /// <summary>
    /// Before ConnectAsync, _receiveCts is null, so the comparison with false yields false and the
    /// connection reports not connected.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            // Reads the field once into a local, so both capability checks see the same stream
            // object.
            var s = _stream;
            return s is { CanRead: true, CanWrite: true } && _receiveCts?.IsCancellationRequested == false;
        }
    }

    /// <summary>The most recent peer handshake ack applied to this connection, or null if none yet.</summary>
    public PeerHandshakeAck? HandshakeAck { get; private set; }

    /// <summary>
    /// Opens the connection, sends the peer handshake (v2, authenticated), and waits for the
    /// server's conclusive ack. Throws <see cref="AldetoPeerHandshakeException"/> on an explicit
    /// rejection, a close before an ack, or a no-ack timeout.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // DisconnectAsync never clears _stream, so once a stream was assigned any later call
        // throws. A retry is allowed only if the failure came before the stream was assigned.
        if (_stream is not null)
            throw new InvalidOperationException("Create a new peer connection for a new admission.");
        try
        {
            await ConnectCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Every failure path, including cancellation, releases the socket and receive loop
            // before the original exception propagates.
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        if (_connectStream is not null)
        {
            // An injected factory replaces TCP entirely, and _client stays null.
            _stream = await _connectStream(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // NoDelay disables Nagle batching, so each small frame goes out without delay.
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(_options.Host, _options.Port, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A failed connect disposes the socket here because it was never stored in
                // _client.
                client.Dispose();
                throw;
            }

            _client = client;
            _stream = client.GetStream();
        }

        // With asynchronous continuations, code awaiting the ack does not run inline on the
        // receive-loop thread when the loop calls TrySetResult.
        _handshakeAckTcs = new TaskCompletionSource<PeerHandshakeAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        _receiveCts = new CancellationTokenSource();
        // The loop starts before the handshake is sent so that an early ack cannot be missed.
        _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), CancellationToken.None);

        await SendHandshakeAsync(cancellationToken).ConfigureAwait(false);

        // Wait for the server's conclusive ack (or its rejection, which the read loop delivers
        // as an exception on this same TCS). No ack within the bound = not an admitted peer.
        var ackTask = _handshakeAckTcs.Task;
        // If cancellationToken fires, the Delay completes canceled and wins.
        // ThrowIfCancellationRequested then raises OperationCanceledException instead of a
        // Timeout.
        var completed = await Task.WhenAny(ackTask, Task.Delay(_options.HandshakeTimeout, cancellationToken))
            .ConfigureAwait(false);
        if (!ReferenceEquals(completed, ackTask))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await DisconnectAsync().ConfigureAwait(false);
            throw new AldetoPeerHandshakeException(
                PeerHandshakeRejectReason.Timeout,
                $"No peer handshake ack from {_options.Host}:{_options.Port} within {_options.HandshakeTimeout.TotalSeconds:F0}s.");
        }

        PeerHandshakeAck ack;
        try
        {
            // This can rethrow the ConnectionClosed exception that the receive loop set when the
            // stream ended without an ack.
            ack = await ackTask.ConfigureAwait(false);
        }
        catch (AldetoPeerHandshakeException)
        {
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }

        // The reject text is parsed case-insensitively. "serverbusy" maps to ServerBusy, a null or
        // blank value maps to Generic, and unrecognized text maps to Unknown.
        if (!ack.Accepted)
        {
            await DisconnectAsync().ConfigureAwait(false);
            var reason = AldetoPeerHandshakeException.ParseReason(ack.RejectReason);
            throw new AldetoPeerHandshakeException(
                reason,
                $"Peer handshake rejected by {_options.Host}:{_options.Port} (reason={ack.RejectReason ?? "unspecified"}, serverVersion={ack.ServerVersion ?? "?"}).",
                ack);
        }

        // Set only on acceptance, so a rejected ack reaches the caller through the exception's
        // Ack.
        HandshakeAck = ack;
    }

    private async Task SendHandshakeAsync(CancellationToken ct)
    {
        var seed = _options.Seed();
        var unixSeconds = _clock.GetUtcNow().ToUnixTimeSeconds();
        // The body hash covers this JSON with Signature as an empty string, not the bytes actually
        // sent. The signature is then inserted and the record is serialized again.
        var unsigned = new PeerHandshake
        {
            Kid = _options.Kid,
            UnixSeconds = unixSeconds,
            InstanceType = _options.InstanceType,
            InstanceSeed = seed.ToDeterministicSeed(),
            ContentHash = _options.ContentHash,
            Capabilities = _capabilities,
            Extra = _handshakeExtra,
            SdkVersion = SdkInfo.Version,
            Signature = string.Empty,
        };
        var unsignedJson = JsonSerializer.Serialize(unsigned, JsonOptions);
        var bodyHash = AldetoHmac.ComputeBodyHash(unsignedJson);
        var signature = AldetoHmac.SignPayload(_options.Secret, unixSeconds, "PEER", "/peer/handshake", bodyHash);
        var signed = unsigned with { Signature = signature };
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(signed, JsonOptions));
        // Handshake frames always carry tick 0.
        await SendFrameAsync(LockstepMessageType.HandshakeV2, tick: 0, plain, ct).ConfigureAwait(false);
    }

    public Task ProvisionArenaAsync(ArenaSpec spec, CancellationToken cancellationToken = default) =>
        SendRtsAsync(GameCommandTypeV2.RtsProvisionArena, spec, cancellationToken);

    /// <summary>
    /// The lifecycle state travels as its enum member name via ToString.
    /// </summary>
    public Task SetInstanceStateAsync(InstanceLifecycleState state, CancellationToken cancellationToken = default) =>
        SendRtsAsync(GameCommandTypeV2.RtsInstanceLifecycle, new
        {
            InstanceSeed = _options.Seed().ToDeterministicSeed(),
            LifecycleOperation = state.ToString(),
        }, cancellationToken);

    public Task SendRequestAsync(RtsRequest request, CancellationToken cancellationToken = default) =>
        SendRtsAsync(GameCommandTypeV2.RtsRequest, request, cancellationToken);

    /// <summary>
    /// The payload becomes UTF-8 JSON. The command ids start at 1 and rise atomically. After a
    /// frame at tick 42 is received, the next command is stamped 42 in both the inner and outer
    /// header.
    /// </summary>
    public async Task SendRtsAsync(GameCommandTypeV2 opcode, object payload, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var commandId = Interlocked.Increment(ref _commandId);
        var envelope = new GameCommandEnvelopeV2(opcode, commandId, _lastTick, bytes);
        await SendFrameAsync(LockstepMessageType.GameCommandV2, _lastTick, envelope.ToBytes(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binary data is Base64-encoded so that it fits in the JSON payload.
    /// </summary>
    public Task SendGameMessageAsync(string verb, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default) =>
        SendRtsAsync(GameCommandTypeV2.RtsGameMessage, new
        {
            Verb = verb,
            DataBase64 = Convert.ToBase64String(data.Span),
        }, cancellationToken);

    /// <summary>
    /// Raw bytes skip JSON and are copied with ToArray, and they take an id and tick the same way
    /// as SendRtsAsync.
    /// </summary>
    public Task SendRtsRawAsync(GameCommandTypeV2 opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
    {
        var commandId = Interlocked.Increment(ref _commandId);
        var envelope = new GameCommandEnvelopeV2(opcode, commandId, _lastTick, payload.ToArray());
        return SendFrameAsync(LockstepMessageType.GameCommandV2, _lastTick, envelope.ToBytes(), cancellationToken);
    }

    /// <summary>
    /// This throws if ConnectAsync never assigned a stream. A payload over 65536 bytes throws from
    /// Write inside the try block, so the lock is still released.
    /// </summary>
    private async Task SendFrameAsync(LockstepMessageType type, int tick, byte[] payload, CancellationToken ct)
    {
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The whole frame is written in a single call.
            using var ms = new MemoryStream(LockstepEnvelope.HeaderSize + payload.Length);
            // The sequence is taken inside the lock, so sequence order matches the order of writes
            // on the wire.
            LockstepEnvelope.Write(ms, type, NextSequence(), tick, payload);
            var frame = ms.ToArray();
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// The loop ends on cancellation or when TryReadAsync returns null on end of stream, a bad
    /// length or a checksum mismatch. Any thrown exception is captured, including one from an event
    /// handler or a disposed stream. Frame types not listed are skipped.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        LockstepEnvelope env = default;
        Exception? error = null;
        try
        {
            var stream = _stream!;
            while (!ct.IsCancellationRequested && await LockstepEnvelope.TryReadAsync(stream, ct).ConfigureAwait(false) is { } nextEnvelope)
            {
                env = nextEnvelope;
                // Every received frame updates the tick, whatever its type.
                _lastTick = env.Tick;
                switch (env.Type)
                {
                    case LockstepMessageType.Snapshot:
                    case LockstepMessageType.SnapshotV2:
                        SnapshotReceived?.Invoke(this, new SnapshotReceivedEventArgs(env.Payload, env.Tick));
                        break;

                    case LockstepMessageType.GameCommandV2:
                        // A malformed inner command throws InvalidDataException, which ends the
                        // loop.
                        var cmd = GameCommandEnvelopeV2.FromBytes(env.Payload);
                        RtsFrameReceived?.Invoke(this, new PeerCommandReceivedEventArgs(cmd));
                        break;

                    case LockstepMessageType.HandshakeV2:
                        // Server's ack to our admission: this is the explicit "you're admitted"
                        // (success) or "you're rejected" (rejectReason set) answer we wait on.
                        var ack = JsonSerializer.Deserialize<PeerHandshakeAck>(env.Payload, JsonOptions);
                        // Deserialize returns null only for a JSON null literal, while invalid
                        // JSON throws and ends the loop.
                        if (ack is not null)
                        {
                            // Only the first ack completes the task and sets HandshakeAck. Later
                            // acks still raise the event.
                            _ = _handshakeAckTcs?.TrySetResult(ack);
                            HandshakeAckReceived?.Invoke(this, new PeerHandshakeAckReceivedEventArgs(ack));
                        }
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            // This has no effect once an ack was set. Otherwise a pending ConnectAsync sees
            // ConnectionClosed, with the captured error's message when there was one.
            _ = _handshakeAckTcs?.TrySetException(
                new AldetoPeerHandshakeException(
                    PeerHandshakeRejectReason.ConnectionClosed,
                    error is null
                        ? "Connection closed before a peer handshake ack was received."
                        : $"Connection failed before a peer handshake ack was received: {error.Message}",
                    null));
            // This is raised once per loop run. The error is null for a clean end of stream or a
            // rejected frame.
            Disconnected?.Invoke(this, new PeerDisconnectedEventArgs(error));
        }
    }

    /// <summary>
    /// For example, a counter value of 65536 becomes sequence 0, and 65537 becomes 1.
    /// </summary>
    private ushort NextSequence() => unchecked((ushort)(Interlocked.Increment(ref _sequence) & 0xFFFF));

    /// <summary>
    /// Closing the socket and disposing the stream unblock a pending read, so awaiting the loop
    /// cannot hang. This can run more than once per connection.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_receiveCts is not null)
            await _receiveCts.CancelAsync().ConfigureAwait(false);

        _client?.Close();
        _stream?.Dispose();
        if (_receiveTask is not null)
        {
            try { await _receiveTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Disposes the token source and write lock after the loop has finished, because the loop and
    /// senders use them.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        _receiveCts?.Dispose();
        _stream?.Dispose();
        _client?.Dispose();
        _writeLock.Dispose();
    }
}
