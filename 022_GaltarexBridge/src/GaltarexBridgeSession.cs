/*
 * Runs one bridge conversation over an IBridgeLink: it checks the admission binding, connects
 * once, encodes outgoing messages into Game_0xFF frames and decodes incoming frames into a bounded
 * message channel. The writer semaphore serializes connecting, each send and final disposal, so
 * link writes never overlap. Any decode rejection, disconnect or send error goes through Fail,
 * which marks the session inactive, cancels pending work, completes the channel with an error and
 * disconnects the link once. DisposeAsync runs a single shared teardown that also disposes the
 * link.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Talnodor.Aldeto.Bridge;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Bridge;

public sealed class GaltarexBridgeSession : IAsyncDisposable
{
    private readonly IBridgeLink link;
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Receive uses TryWrite, which returns false once 32 messages are waiting, so a slow reader
    /// fails the session instead of blocking the event callback.
    /// </summary>
    private readonly Channel<GaltarexBridgeMessage> incoming = Channel.CreateBounded<GaltarexBridgeMessage>(
        new BoundedChannelOptions(32) { SingleWriter = true, SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly GaltarexBridgeBinding binding;
    private readonly GaltarexBridgeDecoder decoder;
    private readonly bool matchSide;
    private readonly TimeProvider clock;
    /// <summary>
    /// Cached because reading Token from a disposed CancellationTokenSource throws.
    /// </summary>
    private readonly CancellationToken stopToken;
    /// <summary>
    /// Pre-incremented under the writer lock, so the first message is numbered 1 and numbers rise
    /// once per message, not per segment.
    /// </summary>
    private long sequence;
    private int active;
    private int disposed;
    private int failed;
    private int connectStarted;
    private Task? stopLinkTask;
    private Task? disposeTask;
    private readonly object lifecycle = new();

    public GaltarexBridgeSession(IBridgeLink link, GaltarexBridgeBinding binding, bool matchSide = true, TimeProvider? clock = null)
    {
        this.link = link ?? throw new ArgumentNullException(nameof(link));
        this.clock = clock ?? TimeProvider.System;
        stopToken = stopping.Token;
        // An invalid or expired binding throws before any event subscription is made.
        if (!GaltarexBridgeProtocol.ValidBinding(binding, this.clock.GetUtcNow())) throw new ArgumentException("The bridge admission is invalid or expired.", nameof(binding));
        this.binding = binding;
        this.matchSide = matchSide;
        // The decoder gets the inverse of the side flag that Encode receives for outgoing traffic.
        decoder = new GaltarexBridgeDecoder(binding, !matchSide, clock);
        // Frames can arrive before ConnectAsync finishes; Receive checks only the disposed and
        // failed flags.
        link.RtsFrameReceived += Receive;
        link.Disconnected += Disconnected;
    }

    public ChannelReader<GaltarexBridgeMessage> Messages => incoming.Reader;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(GaltarexBridgeSession));
        // Connecting is one-shot even when the first attempt fails.
        if (Interlocked.Exchange(ref connectStarted, 1) != 0) throw new InvalidOperationException("A bridge session can connect only once.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopToken);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        await writer.WaitAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            await link.ConnectAsync(deadline.Token).ConfigureAwait(false);
            if (!link.NegotiatedCapabilities.Contains(GaltarexBridgeProtocol.Capability, StringComparer.Ordinal)) throw new IOException("The Aldeto server does not support this match bridge.");
            // Checking the token inside the lifecycle lock means a stop that has already been
            // signalled keeps the session from being marked active.
            lock (lifecycle)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // Checked again because the binding can expire during the handshake.
                if (!GaltarexBridgeProtocol.ValidBinding(binding, clock.GetUtcNow())) throw new IOException("The bridge admission expired while connecting.");
                Volatile.Write(ref active, 1);
            }
        }
        catch
        {
            Fail();
            throw;
        }
        finally { writer.Release(); }
    }

    public async Task SendAsync(byte opcode, ReadOnlyMemory<byte> body, CancellationToken cancellationToken = default)
    {
        // Checked again after the semaphore is acquired, since Fail may clear the flag while this
        // call waits.
        if (Volatile.Read(ref active) == 0) throw new IOException("The match bridge is not connected.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopToken);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        await writer.WaitAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            deadline.Token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref active) == 0) throw new IOException("The match bridge is not connected.");
            // One message may become several segments; if any send throws, the whole session fails
            // rather than retrying.
            foreach (var segment in GaltarexBridgeProtocol.Encode(binding, ++sequence, opcode, body, matchSide))
                await link.SendRtsRawAsync(Talnodor.Aldeto.Bridge.Wire.GameCommandTypeV2.Game_0xFF, segment, deadline.Token).ConfigureAwait(false);
        }
        catch
        {
            Fail();
            throw;
        }
        finally { writer.Release(); }
    }

    private void Receive(object? sender, PeerCommandReceivedEventArgs args)
    {
        if (Volatile.Read(ref disposed) != 0 || Volatile.Read(ref failed) != 0) return;
        // A frame of another type, a rejected decode or a full channel fails the session; a
        // successful decode with a null message writes nothing.
        if (args.Command.CommandType != Talnodor.Aldeto.Bridge.Wire.GameCommandTypeV2.Game_0xFF
            || !decoder.TryAccept(args.Command.Payload, out var message)
            || (message is { } accepted && !incoming.Writer.TryWrite(accepted))) Fail();
    }

    private void Disconnected(object? sender, PeerDisconnectedEventArgs args) => Fail();

    private void Fail()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // Only the first caller continues.
        if (Interlocked.Exchange(ref failed, 1) != 0) return;
        Volatile.Write(ref active, 0);
        lock (lifecycle) if (disposed == 0) stopping.Cancel();
        // Readers drain buffered messages first, then see this error.
        incoming.Writer.TryComplete(new IOException("The match bridge ended or violated its bounded protocol."));
        _ = StopLinkOnceAsync();
    }

    private Task StopLinkOnceAsync()
    {
        // The ??= under the lock makes DisconnectAsync run at most once, whether Fail or disposal
        // triggers it.
        lock (lifecycle) return stopLinkTask ??= StopLinkAsync();
    }

    private async Task StopLinkAsync()
    {
        // Only these exception types are swallowed; others fault the task, which disposal awaits.
        try { await link.DisconnectAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    public ValueTask DisposeAsync()
    {
        lock (lifecycle) return new ValueTask(disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Set first so Receive and Fail become no-ops during teardown.
        Volatile.Write(ref disposed, 1);
        Volatile.Write(ref active, 0);
        link.RtsFrameReceived -= Receive;
        link.Disconnected -= Disconnected;
        stopping.Cancel();
        incoming.Writer.TryComplete();
        await StopLinkOnceAsync().ConfigureAwait(false);
        // Waits for any in-flight connect or send, already cancelled above, before the link is
        // disposed.
        await writer.WaitAsync().ConfigureAwait(false);
        try { await link.DisposeAsync().ConfigureAwait(false); }
        finally { stopping.Dispose(); writer.Release(); }
    }
}
