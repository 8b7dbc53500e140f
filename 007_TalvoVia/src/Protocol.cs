using System.Buffers.Binary;
using System.Text;

namespace TalvoVia;

/// <summary>How a frame's payload is to be read.</summary>
public enum FrameType : byte
{
    /// <summary>UTF-8 JSON object text.</summary>
    Object = (byte)'O',
    /// <summary>Raw bytes, length-prefixed.</summary>
    ByteLen = (byte)'B',
}

/// <summary>One decoded frame: a one-character code, its type and its payload (text for object frames).</summary>
public readonly struct Frame
{
    public Frame(char code, FrameType type, string? text, byte[] payload)
    {
        Code = code;
        Type = type;
        Text = text;
        Payload = payload;
    }

    public char Code { get; }
    public FrameType Type { get; }
    /// <summary>The JSON text of an <see cref="FrameType.Object"/> frame; null for byte frames.</summary>
    public string? Text { get; }
    /// <summary>The bytes of a <see cref="FrameType.ByteLen"/> frame; empty for object frames.</summary>
    public byte[] Payload { get; }
}

/// <summary>
/// The binary framing: a 6-byte header (code as one ASCII byte, type byte, payload length as a
/// big-endian int32) followed by the payload.
/// </summary>
public static class Protocol
{
    internal const int HeaderBytes = 6;
    /// <summary>Upper bound on one frame's payload; a longer announced length is a corrupt stream.</summary>
    internal const int MaxPayloadBytes = 1024 * 1024;

    /// <summary>A JSON object frame.</summary>
    public static byte[] EncodeObject(char code, string json)
        => Encode(code, FrameType.Object, Encoding.UTF8.GetBytes(json ?? throw new ArgumentNullException(nameof(json))));

    /// <summary>A raw byte frame.</summary>
    public static byte[] EncodeBytes(char code, ReadOnlySpan<byte> payload) => Encode(code, FrameType.ByteLen, payload);

    private static byte[] Encode(char code, FrameType type, ReadOnlySpan<byte> payload)
    {
        if (!ValidCode((byte)code) || code > 0x7F)
            throw new ArgumentOutOfRangeException(nameof(code), code, "A frame code is one printable ASCII character.");
        if (payload.Length > MaxPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length, $"A frame payload may not exceed {MaxPayloadBytes} bytes.");
        var frame = new byte[HeaderBytes + payload.Length];
        frame[0] = (byte)code;
        frame[1] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(2), payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderBytes));
        return frame;
    }

    internal static bool ValidCode(byte code) => code is > 0x20 and < 0x7F;
}

/// <summary>The result of <see cref="FrameReader.Next"/>.</summary>
public enum DecodeStatus
{
    /// <summary>No whole frame is buffered yet.</summary>
    NeedMore,
    /// <summary>A frame was decoded.</summary>
    Frame,
    /// <summary>The stream holds a bad header or payload; nothing after it can be read.</summary>
    Corrupt,
}

/// <summary>Reassembles frames from a byte stream that arrives in arbitrary pieces. Not thread-safe.</summary>
public sealed class FrameReader
{
    private byte[] buffer = new byte[4096];
    private int start;
    private int end;
    private bool corrupt;

    /// <summary>Appends the first <paramref name="count"/> bytes of <paramref name="data"/>.</summary>
    public void Append(byte[] data, int count)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, data.Length);
        if (end + count > buffer.Length)
        {
            // Unread bytes move to the front first; the buffer grows only when they still don't fit.
            int unread = end - start;
            byte[] target = unread + count > buffer.Length ? new byte[Math.Max(buffer.Length * 2, unread + count)] : buffer;
            Buffer.BlockCopy(buffer, start, target, 0, unread);
            buffer = target;
            start = 0;
            end = unread;
        }
        Buffer.BlockCopy(data, 0, buffer, end, count);
        end += count;
    }

    /// <summary>Decodes the next buffered frame, if a whole one is there.</summary>
    public DecodeStatus Next(out Frame frame)
    {
        frame = default;
        if (corrupt) return DecodeStatus.Corrupt;
        int available = end - start;
        if (available < 1) return DecodeStatus.NeedMore;
        // Each header byte is checked as soon as it arrives, so garbage is refused without waiting
        // for a length it may never complete.
        if (!Protocol.ValidCode(buffer[start])) return Fail();
        if (available < 2) return DecodeStatus.NeedMore;
        var type = (FrameType)buffer[start + 1];
        if (type is not (FrameType.Object or FrameType.ByteLen)) return Fail();
        if (available < Protocol.HeaderBytes) return DecodeStatus.NeedMore;
        int length = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(start + 2));
        if (length is < 0 or > Protocol.MaxPayloadBytes) return Fail();
        if (available < Protocol.HeaderBytes + length) return DecodeStatus.NeedMore;

        var payload = buffer.AsSpan(start + Protocol.HeaderBytes, length);
        char code = (char)buffer[start];
        if (type == FrameType.Object)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(payload); }
            catch (DecoderFallbackException) { return Fail(); }
            frame = new Frame(code, type, text, []);
        }
        else
        {
            frame = new Frame(code, type, null, payload.ToArray());
        }
        start += Protocol.HeaderBytes + length;
        if (start == end) start = end = 0;
        return DecodeStatus.Frame;
    }

    private DecodeStatus Fail()
    {
        corrupt = true;
        return DecodeStatus.Corrupt;
    }
}
