/*
 * Pipes a match child's stream to a Galtarex bridge session in both directions. RunAsync sends a
 * client hello to the child and connects the bridge. It then runs ReceiveAsync, which carries
 * child frames to the bridge, and ForwardAsync, which carries bridge messages to the child, side
 * by side under one linked stop token. ForwardAsync writes nothing until ReceiveAsync accepts the
 * child's server hello and signals the shared hello source. Whichever loop ends first, normally or
 * by exception, tears down both.
 */
using System.Threading.Channels;
using Talnodor.Platform.Sdk.Galtarex;
using TalvoVia;
using Galtarex.Bridge;
using Galtarex.Net;

namespace Galtarex.Host.Battlefield;

public static class PublicMatchBridgeTunnel
{
    public static async Task RunAsync(Stream child, IBridgeLink link, GaltarexBridgeBinding binding,
        CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var bridge = new GaltarexBridgeSession(link, binding);
        // RunContinuationsAsynchronously keeps ForwardAsync's continuation from running inline
        // inside ReceiveAsync's TrySetResult call.
        var hello = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await WriteAsync(WireProtocol.EncodeClientHello(
            new ClientHello { WireVersion = WireProtocol.Version }));
        await bridge.ConnectAsync(stop.Token).ConfigureAwait(false);
        var receive = ReceiveAsync(); var inputs = ForwardAsync();
        // Awaiting the task that finished first rethrows its exception, while the other loop is
        // still running.
        try { await (await Task.WhenAny(receive, inputs).ConfigureAwait(false)).ConfigureAwait(false); }
        finally
        {
            // Stop is cancelled and the child and bridge disposed before waiting on both loops, so
            // a loop blocked in a read or write is released; I/O, cancellation and disposal
            // exceptions from that final wait are swallowed.
            await stop.CancelAsync().ConfigureAwait(false);
            child.Dispose();
            await bridge.DisposeAsync().ConfigureAwait(false);
            try { await Task.WhenAll(receive, inputs).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
        async Task WriteAsync(byte[] frame)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // Each frame write gets its own 10-second limit on top of the tunnel-wide stop token.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await child.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
        }
        async Task ForwardAsync()
        {
            // Waits at most 10 seconds for the handshake; a timeout throws and ends the tunnel.
            await hello.Task.WaitAsync(TimeSpan.FromSeconds(10), stop.Token).ConfigureAwait(false);
            await foreach (var message in bridge.Messages.ReadAllAsync(stop.Token).ConfigureAwait(false))
                await WriteAsync(WireProtocol.EncodeEnvelope(
                    (WireOpcode)message.Opcode, message.Body.Span));
        }
        async Task ReceiveAsync()
        {
            var reader = new FrameReader();
            var buffer = new byte[16 * 1024];
            var authenticated = false;
            while (true)
            {
                using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Before the hello is accepted, each read may take 10 seconds; after that, 30.
                readDeadline.CancelAfter(TimeSpan.FromSeconds(authenticated ? 30 : 10));
                var count = await child.ReadAsync(buffer, readDeadline.Token).ConfigureAwait(false);
                // A zero-byte read means the child closed its stream, and returning ends the
                // tunnel without an error.
                if (count == 0) return;
                reader.Append(buffer, count);
                while (true)
                {
                    var status = reader.Next(out var frame);
                    if (status == DecodeStatus.Corrupt) throw new IOException("The match child sent an invalid frame.");
                    // Any status other than Frame leaves the inner loop to read more bytes.
                    if (status != DecodeStatus.Frame) break;
                    if (!authenticated)
                    {
                        // The first frame must be an accepted 'h' server hello with the same wire
                        // version, kind "match" and the binding's simulation token, otherwise the
                        // child is rejected.
                        var value = frame.Code == 'h'
                            ? WireProtocol.ReadObjectFrame<ServerHello>(frame) : null;
                        if (value is null || !value.Accepted || value.WireVersion != WireProtocol.Version ||
                            value.ServerKind != "match" || value.SimCoreToken != binding.Release.SimulationToken)
                            throw new IOException("The match child has an incompatible release.");
                        authenticated = true;
                        hello.TrySetResult();
                        continue;
                    }
                    if (!WireProtocol.TryReadEnvelope(frame, out var opcode, out var body))
                        throw new IOException("The match child sent a non-match frame.");
                    await bridge.SendAsync((byte)opcode, body, stop.Token).ConfigureAwait(false);
                }
            }
        }
    }
}
