/*
 * Relays frames between a match child's stream and a Galtarex bridge session. The host sends its
 * hello, connects the bridge, then runs a child-to-bridge receive loop and a bridge-to-child send
 * loop concurrently. The receive loop validates the child's first frame and completes a shared
 * signal that the send loop waits on. Both loops share one linked cancellation source.
 */
using TalvoVia;
using Galtarex.Net;
using Galtarex.Bridge;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Host.Battlefield;

/// <summary>Relay one authenticated Galtarex Match bridge session between host and Match.</summary>
public static class PublicMatchBridgeTunnel
{
    public static async Task RunAsync(Stream child, IBridgeLink link, GaltarexBridgeBinding binding, CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var bridge = new GaltarexBridgeSession(link, binding);
        var hello = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await WriteAsync(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 1 }));
        await bridge.ConnectAsync(stop.Token).ConfigureAwait(false);
        var receive = ReceiveAsync();
        var inputs = SendAsync();
        // Awaiting the task that WhenAny returns rethrows the first finished loop's exception; the
        // other loop is stopped in finally.
        try { await (await Task.WhenAny(receive, inputs).ConfigureAwait(false)).ConfigureAwait(false); }
        finally
        {
            // Cancelling, then disposing the stream, unblocks pending reads or writes so WhenAll
            // can finish; the shutdown exceptions listed below are swallowed.
            await stop.CancelAsync().ConfigureAwait(false);
            child.Dispose();
            await bridge.DisposeAsync().ConfigureAwait(false);
            try { await Task.WhenAll(receive, inputs).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
        return;
        async Task ReceiveAsync()
        {
            var reader = new FrameReader();
            var buffer = new byte[16 * 1024];
            var authenticated = false;
            while (true)
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Each read has its own deadline: 10 seconds before the hello, 30 after.
                deadline.CancelAfter(TimeSpan.FromSeconds(authenticated ? 30 : 10));
                var count = await child.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
                // A zero-byte read means the child closed its stream, which ends the tunnel
                // normally.
                if (count == 0) return;
                reader.Append(buffer, count);
                while (true)
                {
                    var status = reader.Next(out var frame);
                    if (status == DecodeStatus.Malformed) throw new IOException("The match child sent an invalid frame.");
                    // Any other status means more bytes are needed.
                    if (status != DecodeStatus.Frame) break;
                    if (!authenticated)
                    {
                        // The first frame must be an 'h' hello accepting wire version 1, kind
                        // "match" and the bound release's simulation token.
                        var remote = frame.Code == (byte)'h' ? WireProtocol.ReadObjectFrame<ServerHello>(ref frame) : null;
                        if (remote is null || !remote.Accepted || remote.WireVersion != 1 ||
                            remote.ServerKind != "match" || remote.SimCoreToken != binding.Release.SimulationToken)
                            throw new IOException("The match child has an incompatible release.");
                        // This releases SendAsync, so the child gets bridge messages only after
                        // authentication.
                        authenticated = true; hello.TrySetResult();
                        continue;
                    }
                    if (!WireProtocol.TryReadEnvelope(ref frame, out var opcode, out var body))
                        throw new IOException("The match child sent a non-match frame.");
                    await bridge.SendAsync((byte)opcode, body, stop.Token).ConfigureAwait(false);
                }
            }
        }
        async Task SendAsync()
        {
            // Without a valid hello within 10 seconds this throws, ending the tunnel.
            await hello.Task.WaitAsync(TimeSpan.FromSeconds(10), stop.Token).ConfigureAwait(false);
            await foreach (var message in bridge.Messages.ReadAllAsync(stop.Token).ConfigureAwait(false))
                await WriteAsync(WireProtocol.EncodeEnvelope((WireOpcode)message.Opcode, message.Body.Span));
        }
        async Task WriteAsync(byte[] frame)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await child.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
        }
    }
}
