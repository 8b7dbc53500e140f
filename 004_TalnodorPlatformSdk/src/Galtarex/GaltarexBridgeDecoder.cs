/*
 * Reassembles chunked frames into complete messages for one admitted seat, checking each header
 * against the binding, allowed direction and role, environment and release hash. Chunks must
 * arrive at contiguous offsets under the expected sequence number, and a message must finish
 * within two seconds of its first chunk. Any violation latches the decoder into a permanent failed
 * state.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Galtarex;

public sealed class GaltarexBridgeDecoder
{
    private readonly TimeProvider time; private readonly GaltarexBridgeBinding binding; private readonly bool fromMatch; private readonly byte[] releaseHash;
    /// <summary>
    /// pending holds the partly filled payload, offset is where the next chunk must start, and
    /// deadline is fixed when a message's first chunk arrives.
    /// </summary>
    private byte[]? pending; private int offset; private byte pendingOpcode; private DateTimeOffset deadline;
    public bool Failed { get; private set; }
    private long nextSequence = 1;

    public GaltarexBridgeDecoder(GaltarexBridgeBinding binding, bool fromMatch, TimeProvider? clock = null)
    {
        time = clock ?? TimeProvider.System; if (!GaltarexBridgeProtocol.ValidBinding(binding, time.GetUtcNow())) throw new ArgumentException("The bridge admission is invalid or expired.", nameof(binding));
        this.binding = binding; this.fromMatch = fromMatch; releaseHash = GaltarexBridgeProtocol.ReleaseHash(binding.Release);
    }

    public bool TryAccept(ReadOnlySpan<byte> frame, out GaltarexBridgeMessage? message)
    {
        message = null; if (Failed) return false;
        if (frame.Length < 103 || frame.Length > 103 + 16384 || frame[0] != 1 || new Guid(frame.Slice(2,16)) != binding.RoomId || new Guid(frame.Slice(18,16)) != binding.SeatId || new Guid(frame.Slice(34,16)) != binding.AdmissionId || !GaltarexBridgeProtocol.Permitted(frame[1], fromMatch, binding.Role) || frame[70] != (binding.Environment == "prod" ? 1 : 2) || !frame.Slice(71,32).SequenceEqual(releaseHash)) return Refuse();
        long sequence = BinaryPrimitives.ReadInt64LittleEndian(frame[50..]); int total = BinaryPrimitives.ReadInt32LittleEndian(frame[58..]), chunkOffset = BinaryPrimitives.ReadInt32LittleEndian(frame[62..]), chunkLength = BinaryPrimitives.ReadInt32LittleEndian(frame[66..]);
        // Every chunk except the last must be exactly 16384 bytes: a total of 20000 needs chunks
        // of 16384 and then 3616. A total of 0 needs one 103-byte frame and yields an empty
        // payload at once.
        if (sequence != nextSequence || total < 0 || total > 65536 || chunkOffset != offset || chunkLength < 0 || chunkLength != frame.Length - 103 || chunkLength > total - offset || chunkLength != Math.Min(16384, total - offset)) return Refuse();
        if (pending == null) { pending = new byte[total]; pendingOpcode = frame[1]; deadline = time.GetUtcNow().AddSeconds(2); }
        else if (total != pending.Length || pendingOpcode != frame[1] || time.GetUtcNow() >= deadline) return Refuse();
        frame.Slice(103).CopyTo(pending.AsSpan(offset)); offset += chunkLength;
        // The sequence advances only when a message completes, so every chunk of one message
        // carries the same number.
        if (offset == pending.Length) { message = new(pendingOpcode, pending); pending = null; offset = 0; if (nextSequence == long.MaxValue) Failed = true; else nextSequence++; }
        return true;
    }

    /// <summary>
    /// Because Failed stays set, every later TryAccept call returns false.
    /// </summary>
    private bool Refuse() { pending = null; offset = 0; Failed = true; return false; }
}
