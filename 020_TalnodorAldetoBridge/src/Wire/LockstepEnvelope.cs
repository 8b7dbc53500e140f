/*
 * Frames stream messages as a 15-byte header plus payload. The header holds a type byte, then
 * little-endian uint16 sequence, int32 tick, int32 payload length and uint32 checksum at offsets
 * 1, 3, 7 and 11. The checksum is 32-bit FNV-1a over the payload. Write emits a frame, and the
 * sync TryRead and async TryReadAsync parse one. Both report end of stream, a length outside
 * 0..65536, or a checksum mismatch as failure (false or null) rather than throwing.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>
/// Client-side mirror of aldeto LockstepEnvelope (memory-stream framing mode).
/// </summary>
public readonly struct LockstepEnvelope
{
    public const int HeaderSize = 15;
    public const int MaxPayloadBytes = 65536;

    public LockstepEnvelope(LockstepMessageType type, ushort sequence, int tick, byte[] payload)
    {
        Type = type;
        Sequence = sequence;
        Tick = tick;
        Payload = payload ?? Array.Empty<byte>();

        // This applies the same 65536-byte cap as Write and the readers.
        if (Payload.Length > MaxPayloadBytes)
            throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadBytes} bytes", nameof(payload));
    }

    public LockstepMessageType Type { get; }
    public ushort Sequence { get; }
    public int Tick { get; }
    public byte[] Payload { get; }

    public static void Write(Stream stream, LockstepMessageType type, ushort sequence, int tick, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentException($"Payload exceeds maximum size of {MaxPayloadBytes} bytes", nameof(payload));

        Span<byte> header = stackalloc byte[HeaderSize];
        header[0] = (byte)type;
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(1, 2), sequence);
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(3, 4), tick);
        BinaryPrimitives.WriteInt32LittleEndian(header.Slice(7, 4), payload.Length);
        // The checksum covers only the payload, so header corruption goes undetected apart from
        // the length range check.
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(11, 4), Fnv1a(payload));

        stream.Write(header);
        if (!payload.IsEmpty)
            stream.Write(payload);
    }

    public static bool TryRead(Stream stream, out LockstepEnvelope envelope)
    {
        envelope = default;
        if (stream is null || !stream.CanRead)
            return false;

        Span<byte> header = stackalloc byte[HeaderSize];
        // A stream ending partway through the header counts as failure, the same as a clean end of
        // stream.
        if (!ReadExactly(stream, header))
            return false;

        var type = (LockstepMessageType)header[0];
        var sequence = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(1, 2));
        var tick = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(3, 4));
        var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(7, 4));
        var checksum = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(11, 4));
        if (payloadLen < 0 || payloadLen > MaxPayloadBytes)
            return false;

        var payload = payloadLen == 0 ? Array.Empty<byte>() : new byte[payloadLen];
        if (payloadLen > 0 && !ReadExactly(stream, payload))
            return false;
        // An empty payload must carry checksum 2166136261, the FNV offset basis, because the loop
        // runs zero times.
        if (Fnv1a(payload) != checksum)
            return false;

        envelope = new LockstepEnvelope(type, sequence, tick, payload);
        return true;
    }

    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // A stream may return fewer bytes than requested, so reads repeat until the buffer is
            // full. A result of zero means end of stream.
            var n = stream.Read(buffer[offset..]);
            if (n <= 0)
                return false;
            offset += n;
        }

        return true;
    }

    public static async ValueTask<LockstepEnvelope?> TryReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var header = new byte[HeaderSize];
        try
        {
            // ReadExactlyAsync throws EndOfStreamException on a short stream, which maps to null
            // below. Cancellation and I/O errors propagate to the caller.
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(7, 4));
            if (payloadLen < 0 || payloadLen > MaxPayloadBytes)
                return null;

            var payload = new byte[payloadLen];
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            if (Fnv1a(payload) != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(11, 4)))
                return null;
            return new LockstepEnvelope(
                (LockstepMessageType)header[0],
                BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(1, 2)),
                BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(3, 4)),
                payload);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }

    private static uint Fnv1a(ReadOnlySpan<byte> payload)
    {
        unchecked
        {
            // These are the standard 32-bit FNV-1a offset basis and prime. Each byte is XORed in
            // first, then multiplied, with unchecked overflow wrapping modulo 2^32.
            const uint offset = 2166136261;
            const uint prime = 16777619;
            var hash = offset;
            foreach (var value in payload)
            {
                hash ^= value;
                hash *= prime;
            }

            return hash;
        }
    }
}
