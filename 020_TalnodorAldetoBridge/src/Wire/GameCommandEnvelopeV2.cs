/*
 * Packs one game command into a 13-byte header followed by its payload. The header holds a type
 * byte at offset 0, then little-endian int32 command id, issued tick and payload length at offsets
 * 1, 5 and 9. For example, a 5-byte payload yields 18 bytes. FromBytes reverses ToBytes, rejecting
 * short buffers and declared lengths that are negative or exceed the data. It ignores any bytes
 * after the declared payload.
 */
using System.Buffers.Binary;

namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>
/// V2 inner command format (LockstepEnvelope.Payload when Type == GameCommandV2).
/// </summary>
public readonly struct GameCommandEnvelopeV2
{
    public GameCommandEnvelopeV2(GameCommandTypeV2 commandType, int commandId, int issuedTick, byte[] payload)
    {
        CommandType = commandType;
        CommandId = commandId;
        IssuedTick = issuedTick;
        Payload = payload ?? Array.Empty<byte>();
    }

    public GameCommandTypeV2 CommandType { get; }
    public int CommandId { get; }
    public int IssuedTick { get; }
    public byte[] Payload { get; }

    public const int HeaderSize = 13;

    public byte[] ToBytes()
    {
        var buf = new byte[HeaderSize + Payload.Length];
        buf[0] = (byte)CommandType;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1, 4), CommandId);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(5, 4), IssuedTick);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(9, 4), Payload.Length);
        if (Payload.Length > 0)
            Payload.CopyTo(buf, HeaderSize);
        return buf;
    }

    public static GameCommandEnvelopeV2 FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("GameCommandEnvelopeV2 payload too short.");

        var op = data[0];
        var id = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        var tick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4));
        var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(9, 4));
        if (payloadLen < 0 || HeaderSize + payloadLen > data.Length)
            throw new InvalidDataException("Invalid GameCommandEnvelopeV2 payload length.");

        var payload = payloadLen == 0 ? Array.Empty<byte>() : data.Slice(HeaderSize, payloadLen).ToArray();
        // The opcode byte is cast without checking it against defined enum members.
        return new GameCommandEnvelopeV2((GameCommandTypeV2)op, id, tick, payload);
    }
}
