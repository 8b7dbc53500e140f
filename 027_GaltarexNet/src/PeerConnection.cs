/*
 * Wraps either a TCP stream or a WebSocket in a framed, two-way peer link. Start launches a read
 * loop and a write loop. The read loop feeds received bytes to a FrameReader and posts each
 * decoded frame to the dispatcher. The write loop drains a bounded outbound channel, combining
 * queued frames into single writes. Both loops and any caller end in Disconnect, where an atomic
 * flag lets teardown run once: it cancels the shared token, completes the channel, disposes the
 * stream and posts Closed. Both directions are bounded, and exceeding either bound closes the peer
 * with Backpressure rather than waiting.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalvoVia;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Net
{
    /// <summary>Writes are lossless and serialized; overflow disconnects a lagging peer instead of blocking.</summary>
    public sealed class PeerConnection : IDisposable
    {
        /// <summary>
        /// One buffer of this size is allocated per read loop and reused for every ReadAsync call.
        /// </summary>
        private const int ReadBufferBytes = 16 * 1024;
        /// <summary>
        /// Send uses TryWrite, so once 1024 frames are waiting the write fails and the peer is
        /// disconnected.
        /// </summary>
        private const int OutboundCapacity = 1024;
        /// <summary>
        /// Limit on frames posted to the dispatcher but not yet handled; the 129th pending frame
        /// disconnects the peer.
        /// </summary>
        private const int InboundCapacity = 128;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly FrameReader _reader = new();
        private readonly string _remoteAddress;
        private readonly MainThreadDispatcher _dispatcher;
        private readonly CancellationTokenSource _cancellation = new();
        private readonly Channel<byte[]> _outbound;
        /// <summary>
        /// 0 while open; Disconnect sets it to 1 with Interlocked.Exchange, so only one caller
        /// performs the teardown.
        /// </summary>
        private int _closed;
        /// <summary>
        /// Set by CloseAfterFlush so that later Send calls are dropped while the write loop drains
        /// what is already queued.
        /// </summary>
        private int _flushClosing;
        /// <summary>
        /// Holds a PeerCloseReason as an int; it is only written while it is still 0, so the first
        /// recorded reason stays.
        /// </summary>
        private int _closeReason;
        /// <summary>
        /// Keeps a second call to Start from launching another pair of loops.
        /// </summary>
        private bool _started;
        private long _framesSent, _bytesSent, _framesReceived, _bytesReceived;
        private int _peakQueued;
        /// <summary>
        /// Incremented by the read loop for each posted frame, and decremented in the posted
        /// callback's finally block once handlers have run.
        /// </summary>
        private int _pendingInbound;
        /// <summary>
        /// Soft cap: draining stops adding frames once the total reaches 64 KiB, so the last frame
        /// can overshoot it, e.g. 60 KiB plus a 10 KiB frame gives a 70 KiB write.
        /// </summary>
        private const int WriteGatherBytes = 64 * 1024;

        /// <summary>
        /// Starts at construction time and is refreshed by the read loop after every non-empty
        /// read.
        /// </summary>
        public DateTime LastSeenUtc { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// OpenTcp runs first in the argument list, so a null client throws ArgumentNullException
        /// there; the TcpClient is kept so teardown can close and dispose it.
        /// </summary>
        public PeerConnection(TcpClient client, MainThreadDispatcher dispatcher)
            : this(OpenTcp(client), dispatcher, client.Client.RemoteEndPoint?.ToString() ?? "?") => _client = client;

        /// <summary>
        /// No TcpClient is kept, so _client stays null and the null-conditional calls in Disconnect
        /// and Dispose skip it.
        /// </summary>
        public PeerConnection(System.Net.WebSockets.WebSocket socket, MainThreadDispatcher dispatcher, string remoteAddress)
            : this(new GaltarexBinaryWebSocketStream(socket), dispatcher, remoteAddress)
        {
        }

        private PeerConnection(Stream stream, MainThreadDispatcher dispatcher, string remoteAddress)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _stream = stream;
            _remoteAddress = remoteAddress;
            // Any thread may call Send (SingleWriter is false), but only the write loop reads
            // (SingleReader is true).
            _outbound = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(OutboundCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
            });
        }

        private static NetworkStream OpenTcp(TcpClient client)
        {
            ArgumentNullException.ThrowIfNull(client);
            // Disables Nagle batching so small frames are sent without delay.
            client.NoDelay = true;
            return client.GetStream();
        }

        /// <summary>Surfaced on the loop thread for each decoded frame.</summary>
        public event Action<PeerConnection, Frame> FrameReceived;

        /// <summary>Surfaced on the loop thread exactly once after the connection closes.</summary>
        public event Action<PeerConnection> Closed;

        public bool IsOpen => _closed == 0;

        public string RemoteAddress => _remoteAddress;

        /// <summary>Caller-owned per-connection state, accessed only from the main thread.</summary>
        public object Tag { get; set; }

        /// <summary>
        /// Before any Disconnect this is simply the enum value cast from 0.
        /// </summary>
        public PeerCloseReason CloseReason => (PeerCloseReason)Volatile.Read(ref _closeReason);

        /// <summary>Published only when the frame is handed to the transport, never when merely
        /// queued, so a slow peer cannot inflate the send counters.</summary>
        public long FramesSent => Interlocked.Read(ref _framesSent);

        public long BytesSent => Interlocked.Read(ref _bytesSent);

        public long FramesReceived => Interlocked.Read(ref _framesReceived);

        public long BytesReceived => Interlocked.Read(ref _bytesReceived);

        /// <summary>
        /// Frames written to the channel that the write loop has not yet taken.
        /// </summary>
        public int QueuedFrames => _outbound.Reader.Count;

        public int PeakQueuedFrames => Volatile.Read(ref _peakQueued);

        public static int OutboundQueueCapacity => OutboundCapacity;

        /// <summary>
        /// Both loops run on the thread pool and their tasks are discarded, so a loop failure is
        /// seen only through Disconnect and the Closed event.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            _ = Task.Run(() => ReadLoopAsync());
            _ = Task.Run(() => WriteLoopAsync());
        }

        public static async Task<PeerConnection> ConnectAsync(
            string host,
            int port,
            MainThreadDispatcher dispatcher,
            TimeSpan timeout,
            CancellationToken ct = default)
        {
            // If the connect fails or times out, the client is disposed and the exception
            // rethrown. A successful result is returned without being started.
            TcpClient client = new();
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source is cancelled by the caller's token or by the timeout, whichever
            // comes first.
            timeoutSource.CancelAfter(timeout);
            try
            {
                await client.ConnectAsync(host, port, timeoutSource.Token).ConfigureAwait(false);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return new PeerConnection(client, dispatcher);
        }

        public static async Task<PeerConnection> ConnectRelayAsync(
            Uri uri,
            string admissionTicket,
            MainThreadDispatcher dispatcher,
            TimeSpan timeout,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(uri);
            ArgumentNullException.ThrowIfNull(dispatcher);
            // Accepts wss for any host and plain ws only for loopback; a relative URI or any other
            // scheme throws.
            if (!uri.IsAbsoluteUri || (uri.Scheme != "wss" && (uri.Scheme != "ws" || !uri.IsLoopback)))
            {
                throw new ArgumentException("A secure relay URI is required.", nameof(uri));
            }
            // The ticket must be exactly 64 hex digits; a null ticket fails the property pattern.
            if (admissionTicket is not { Length: 64 } || !admissionTicket.All(Uri.IsHexDigit))
            {
                throw new ArgumentException("An admission ticket is required.", nameof(admissionTicket));
            }

            System.Net.WebSockets.ClientWebSocket socket = new();
            socket.Options.SetRequestHeader("Authorization", "Galtarex " + admissionTicket);
            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutSource.CancelAfter(timeout);
            try
            {
                await socket.ConnectAsync(uri, timeoutSource.Token).ConfigureAwait(false);
                // The remote address is taken up to the path, so any query string or fragment is
                // left out.
                return new PeerConnection(socket, dispatcher, uri.GetLeftPart(UriPartial.Path));
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        public void Send(byte[] encodedFrame)
        {
            ArgumentNullException.ThrowIfNull(encodedFrame);
            // After close, or once CloseAfterFlush has started, frames are silently dropped rather
            // than queued.
            if (_closed != 0 || Volatile.Read(ref _flushClosing) != 0)
            {
                return;
            }

            // TryWrite returns false when 1024 frames are waiting or the channel is completed;
            // both cases close the peer with Backpressure.
            if (!_outbound.Writer.TryWrite(encodedFrame))
            {
                Disconnect(PeerCloseReason.Backpressure);
                return;
            }

            // The count is sampled after the write, so the write loop may already have drained
            // part of it.
            int queued = _outbound.Reader.Count;
            if (queued > Volatile.Read(ref _peakQueued))
            {
                // Racy by design: the peak is a diagnostic, not an invariant.
                Volatile.Write(ref _peakQueued, queued);
            }
        }

        /// <summary>Closes once queued output has drained — for a final explanation to a rejected
        /// peer; it neither blocks the loop thread nor discards the explanation.</summary>
        public void CloseAfterFlush()
        {
            // The flag is set before the channel is completed, so Send stops queueing. The write
            // loop then drains the remaining frames, WaitToReadAsync returns false, and the loop
            // exits through Disconnect(Local).
            Volatile.Write(ref _flushClosing, 1);
            _outbound.Writer.TryComplete();
        }

        public void Disconnect()
        {
            Disconnect(PeerCloseReason.Local);
        }

        public void Disconnect(PeerCloseReason reason)
        {
            // The reason is recorded before the closed check, so whichever call first reaches this
            // line sets it; later calls, including loop exits, cannot overwrite it.
            Interlocked.CompareExchange(ref _closeReason, (int)reason, 0);
            if (Interlocked.Exchange(ref _closed, 1) != 0)
            {
                return;
            }

            // Cancelling wakes any pending ReadAsync, WriteAsync or WaitToReadAsync, so both loops
            // leave.
            _cancellation.Cancel();
            _outbound.Writer.TryComplete();
            try
            {
                // A SocketException from this cleanup is swallowed so that Closed is still posted.
                _stream.Dispose();
                _client?.Close();
            }
            catch (SocketException)
            {
            }

            // Only the caller that won the Exchange reaches this line, so Closed is posted once.
            _dispatcher.Post(() => Closed?.Invoke(this));
        }

        public void Dispose()
        {
            // Disconnect records Local only if no earlier reason exists, and it is a no-op if the
            // peer is already closed.
            Disconnect();
            _client?.Dispose();
        }

        /// <summary>Reads each byte exactly once, appends it to the frame buffer, and decodes.
        /// The buffer is reused (never re-allocated) so the steady state is allocation-light.</summary>
        private async Task ReadLoopAsync()
        {
            byte[] buffer = new byte[ReadBufferBytes];
            try
            {
                while (!_cancellation.IsCancellationRequested)
                {
                    int read = await _stream.ReadAsync(buffer, _cancellation.Token).ConfigureAwait(false);
                    // A read of zero bytes means the remote end closed, so the loop exits to the
                    // final Disconnect.
                    if (read <= 0)
                    {
                        break;
                    }

                    LastSeenUtc = DateTime.UtcNow;
                    Interlocked.Add(ref _bytesReceived, read);
                    _reader.Append(buffer, read);
                    DecodeStatus status;
                    // Takes every complete frame from the bytes appended so far and stops on the
                    // first status other than Frame.
                    while ((status = _reader.Next(out Frame frame)) == DecodeStatus.Frame)
                    {
                        // Each posted callback captures its own copy of the frame.
                        Frame delivered = frame;
                        // Increment first, then test: with 128 frames pending, the next one makes
                        // 129, which is more than 128, so the count is undone and the peer
                        // dropped.
                        if (Interlocked.Increment(ref _pendingInbound) > InboundCapacity)
                        {
                            Interlocked.Decrement(ref _pendingInbound);
                            Disconnect(PeerCloseReason.Backpressure);
                            return;
                        }

                        Interlocked.Increment(ref _framesReceived);
                        _dispatcher.Post(() =>
                        {
                            try
                            {
                                FrameReceived?.Invoke(this, delivered);
                            }
                            finally
                            {
                                Interlocked.Decrement(ref _pendingInbound);
                            }
                        });
                    }

                    if (status == DecodeStatus.Corrupt)
                    {
                        // This cancels the token, so the loop exits; the Remote reason passed
                        // afterwards does not replace Protocol.
                        Disconnect(PeerCloseReason.Protocol);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
            }

            // Reached on end of stream, on one of the caught exceptions, or after an earlier
            // Disconnect; Remote is kept only if no reason was recorded before.
            Disconnect(PeerCloseReason.Remote);
        }

        private async Task WriteLoopAsync()
        {
            List<byte[]> batch = new();
            try
            {
                while (true)
                {
                    batch.Clear();
                    int batchBytes = 0;
                    // For example, with 40 KiB, 30 KiB and 5 KiB frames queued, the first two are
                    // taken (70 KiB) and the third waits for the next pass.
                    while (batchBytes < WriteGatherBytes && _outbound.Reader.TryRead(out byte[] frame))
                    {
                        batch.Add(frame);
                        batchBytes += frame.Length;
                    }

                    if (batch.Count > 0)
                    {
                        if (batch.Count == 1)
                        {
                            // A single frame is written straight from its own array with no copy.
                            await _stream.WriteAsync(batch[0], _cancellation.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            // One gathered write per drain keeps the output lossless and ordered.
                            byte[] gathered = ArrayPool<byte>.Shared.Rent(batchBytes);
                            try
                            {
                                // The rented array may be larger than batchBytes, so frames are
                                // copied in queue order and only the first batchBytes bytes are
                                // written.
                                int at = 0;
                                foreach (byte[] frame in batch)
                                {
                                    frame.CopyTo(gathered, at);
                                    at += frame.Length;
                                }

                                await _stream.WriteAsync(
                                    gathered.AsMemory(0, batchBytes),
                                    _cancellation.Token).ConfigureAwait(false);
                            }
                            finally
                            {
                                // The array goes back to the pool even when the write throws.
                                ArrayPool<byte>.Shared.Return(gathered);
                            }
                        }

                        // Counters are updated only after the write has completed.
                        Interlocked.Add(ref _framesSent, batch.Count);
                        Interlocked.Add(ref _bytesSent, batchBytes);
                    }

                    // Returns false once the channel is completed and empty, after CloseAfterFlush
                    // or Disconnect. Cancellation throws OperationCanceledException, which the
                    // catch below absorbs.
                    if (!await _outbound.Reader.WaitToReadAsync(_cancellation.Token).ConfigureAwait(false))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
            }

            // Any exit of the write loop closes the peer, recording Local unless a reason already
            // exists; this is how CloseAfterFlush finishes.
            Disconnect(PeerCloseReason.Local);
        }
    }
}
