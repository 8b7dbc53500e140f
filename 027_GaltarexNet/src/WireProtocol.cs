using System;
using System.Buffers.Binary;
using System.Text.Json;
using TalvoVia;

namespace Galtarex.Net;

/// <summary>
/// Encoding and decoding for the wire seam: typed commands ride a framed envelope record
/// (opcode byte + body), and the handshake rides JSON object frames.
/// </summary>
public static class WireProtocol
{
    public const int Version = 2;
    public const int DefaultPort = 47777;

    public const char HelloCode = 'H';
    public const char HelloReplyCode = 'h';
    public const char EnvelopeCode = 'W';

    /// Upper bound on ANY verb body: the GameCommandEnvelopeV2 cap of 64 KiB.
    public const int MaxFrameBodyLength = 64 * 1024;

    /// One typed command, encoded in the Golgedar-framed record. The body's size is validated
    /// HERE — the producing end — so a caller knows immediately whether the verb can leave.
    public static byte[] EncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body)
    {
        if (body.Length > MaxFrameBodyLength)
            throw new ArgumentOutOfRangeException(
                nameof(body),
                body.Length,
                $"a wire body may not exceed {MaxFrameBodyLength} bytes (the GameCommandEnvelopeV2 cap)");

        // The payload is the opcode byte followed by the body, so a 9-byte FireTrigger body gives
        // a 10-byte payload.
        var payload = new byte[1 + body.Length];
        payload[0] = (byte)opcode;
        body.CopyTo(payload.AsSpan(1));
        return Protocol.EncodeBytes(EnvelopeCode, payload);
    }

    /// JSON for the BODY only — the server's reply shapes (snapshots, accepted/rejected) are
    /// nested and variable-sized.
    public static byte[] EncodeJsonEnvelope<T>(WireOpcode opcode, T message)
        => EncodeEnvelope(opcode, JsonSerializer.SerializeToUtf8Bytes(message, Json));

    /// The NON-THROWING sibling of EncodeEnvelope: an oversize body returns false with an empty
    /// frame instead of throwing.
    public static bool TryEncodeEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body, out byte[] frame)
    {
        // The cap is tested here first, so the throwing path in EncodeEnvelope is never reached
        // from this method.
        if (body.Length > MaxFrameBodyLength)
        {
            frame = Array.Empty<byte>();
            return false;
        }

        frame = EncodeEnvelope(opcode, body);
        return true;
    }

    public static bool TryEncodeJsonEnvelope<T>(WireOpcode opcode, T message, out byte[] frame, out int bodyBytes)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // bodyBytes is set even when encoding fails, so a caller can report how large the refused
        // body was.
        bodyBytes = body.Length;
        return TryEncodeEnvelope(opcode, body, out frame);
    }

    public static bool TryReadEnvelope(in Frame frame, out WireOpcode opcode, out ReadOnlyMemory<byte> body)
    {
        opcode = default;
        body = default;
        // A payload must hold at least the opcode byte. A payload of just the opcode is a valid
        // empty body.
        if (frame.Code != EnvelopeCode || frame.Type != FrameType.ByteLen || frame.Payload.Length < 1)
            return false;

        // The read-side counterpart to EncodeEnvelope's cap: an oversize envelope is refused
        // rather than parsed.
        if (frame.Payload.Length - 1 > MaxFrameBodyLength)
            return false;

        // An opcode byte below the first wire opcode is refused, not cast.
        var code = frame.Payload[0];
        if (code < (byte)WireOpcode.JoinRequest)
            return false;

        opcode = (WireOpcode)code;
        // This is a view over frame.Payload, not a copy. It reflects any later change to that
        // array.
        body = frame.Payload.AsMemory(1);
        return true;
    }

    public static T? ReadJson<T>(ReadOnlyMemory<byte> body) where T : class
    {
        try
        {
            // Only JsonException maps to null. A body of the JSON literal null also yields null.
            return JsonSerializer.Deserialize<T>(body.Span, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// ONE definition of the seam's JSON conventions: the Web defaults (camelCase,
    /// case-insensitive reads).
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // --- Hello ---------------------------------------------------------------

    /// The handshake frames: a JSON object frame each way.
    public static byte[] EncodeClientHello(ClientHello hello)
        => Protocol.EncodeObject(HelloCode, JsonSerializer.Serialize(hello, Json));

    public static byte[] EncodeServerHello(ServerHello hello)
        => Protocol.EncodeObject(HelloReplyCode, JsonSerializer.Serialize(hello, Json));

    /// The handshake reads the FIRST frame directly: it must determine the peer's role before any
    /// envelope reading can happen, so "any JSON object frame of this type is acceptable" is the
    /// right test here and nowhere else.
    public static T? ReadObjectFrame<T>(in Frame frame) where T : class
    {
        // Non-object frames and empty text return null before any parse is attempted.
        if (frame.Type != FrameType.Object || string.IsNullOrEmpty(frame.Text)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(frame.Text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
