/*
 * Adapts a WebSocket to Stream so that stream-based code can run over binary WebSocket messages.
 * Each write becomes one complete binary message. Reads hand back received bytes without keeping
 * message boundaries, and the stream reports its end when the socket closes.
 */
using System.Net.WebSockets;

namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// A byte stream over a WebSocket: each write is sent as one binary message and reads return the
/// bytes of binary messages as they arrive. Reading ends when the peer closes.
/// </summary>
public sealed class GaltarexBinaryWebSocketStream(WebSocket socket) : Stream
{
    /// <summary>
    /// The stream cannot seek, so Length, Position, Seek and SetLength all throw.
    /// </summary>
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// A message larger than the buffer arrives over several calls, because ReceiveAsync fills at
    /// most buffer.Length and EndOfMessage is not checked.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            // Only Open and CloseSent still allow receiving; any other state reads as end of
            // stream.
            if (socket.State is not (WebSocketState.Open or WebSocketState.CloseSent)) return 0;
            var result = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return 0;
            // A text message throws instead of being returned as bytes.
            if (result.MessageType != WebSocketMessageType.Binary) throw new InvalidDataException("Only binary messages are accepted.");
            // Empty binary frames are skipped so that 0 only means end of stream, unless the
            // caller passed an empty buffer, which gets 0 at once.
            if (result.Count > 0 || buffer.Length == 0) return result.Count;
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Blocks the calling thread until the async read finishes.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    /// <summary>
    /// endOfMessage is true, so each write is sent as a single message and a write never waits for
    /// more data.
    /// </summary>
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        socket.SendAsync(buffer, WebSocketMessageType.Binary, true, cancellationToken);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    /// <summary>
    /// No-ops, since every write has already completed its message.
    /// </summary>
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask DisposeAsync()
    {
        // Sends a close only in the states where the close output is still allowed, and it does
        // not wait for the peer's close reply.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            // A failed close is ignored so that the socket is still disposed.
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false); }
            catch (WebSocketException) { }
        }
        socket.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous disposal releases the socket without sending any close.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) socket.Dispose();
        base.Dispose(disposing);
    }
}
