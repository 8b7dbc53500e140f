/*
 * Turns incoming byte fragments for one bridge binding into queued messages and sends outgoing
 * bodies as encoded frames, for a character whose lease matches that binding. Receive, IsOpen and
 * Close share the gate lock, while SendAsync calls are serialised by a one-slot semaphore that
 * also guards the sequence counter. Any decode rejection, full queue or failed send closes the
 * channel. Closing cancels the stop token, which aborts pending sends, and completes the reader.
 */
using System.Threading.Channels;

namespace Talnodor.Platform.Sdk.Galtarex;

public sealed class GaltarexFollowerChannel : IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// Receive writes with TryWrite, so the Wait mode never blocks here: a 33rd unread message
    /// makes TryWrite fail, and the channel closes.
    /// </summary>
    private readonly Channel<GaltarexBridgeMessage> messages = Channel.CreateBounded<GaltarexBridgeMessage>(
        new BoundedChannelOptions(32)
        {
            SingleWriter = true,
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly CancellationTokenSource stopping = new();
    private readonly GaltarexBridgeDecoder decoder;
    private readonly CancellationToken stopToken;
    private bool closed;
    private long sequence;

    public GaltarexFollowerChannel(
        GaltarexCharacterLease lease,
        GaltarexBridgeBinding binding,
        TimeProvider? clock = null)
    {
        // Every identifying field of the lease must equal the binding's, and the lease must itself
        // be valid, or construction fails.
        if (!GaltarexBridgeAdmission.ValidCharacterLease(lease)
            || lease.CharacterId != binding.UserId
            || lease.Environment != binding.Environment
            || lease.RoomId != binding.RoomId
            || lease.SeatId != binding.SeatId
            || !GaltarexContractRules.SameRelease(lease.Release, binding.Release))
        {
            throw new ArgumentException("The match channel must belong to the reserved character.");
        }

        Binding = binding;
        decoder = new GaltarexBridgeDecoder(binding, fromMatch: true, clock);
        stopToken = stopping.Token;
    }

    public GaltarexBridgeBinding Binding { get; }

    public ChannelReader<GaltarexBridgeMessage> Messages => messages.Reader;

    public bool IsOpen
    {
        get
        {
            lock (gate)
            {
                return !closed;
            }
        }
    }

    public bool Receive(ReadOnlySpan<byte> fragment)
    {
        lock (gate)
        {
            if (closed)
            {
                return false;
            }

            // A decoder that accepts the fragment but yields no message writes nothing and returns
            // true.
            if (!decoder.TryAccept(fragment, out var message)
                || message is { } value && !messages.Writer.TryWrite(value))
            {
                Close();
                return false;
            }

            return true;
        }
    }

    public async Task SendAsync(
        byte opcode,
        ReadOnlyMemory<byte> body,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> send,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(send);
        // Caller cancellation, closing and a 10-second limit all end the wait and the sends, and
        // the limit covers the semaphore wait too.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopToken);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        await writer.WaitAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (closed)
                {
                    throw new IOException("The match channel has ended.");
                }
            }

            // The sequence is incremented while the semaphore is held, so concurrent sends get
            // distinct numbers; checked overflow throws and the catch below closes the channel.
            var frames = GaltarexBridgeProtocol.Encode(Binding, checked(++sequence), opcode, body, false);
            foreach (var frame in frames)
            {
                await send(frame, deadline.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // Any failure, including cancellation, closes the channel before rethrowing, so a
            // partly sent frame list is never followed by more sends.
            Dispose();
            throw;
        }
        finally
        {
            // Released even after failure, so a waiting sender proceeds and then sees the closed
            // state.
            writer.Release();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            Close();
        }
    }

    /// <summary>
    /// Callers must hold gate; repeat calls do nothing.
    /// </summary>
    private void Close()
    {
        if (closed)
        {
            return;
        }

        closed = true;
        stopping.Cancel();
        messages.Writer.TryComplete();
    }
}
