/*
 * Turns a game opcode and body into a V2 command envelope for the bridge, rejecting opcodes below
 * the game-private range and bodies over the size cap.
 */
using Talnodor.Aldeto.Bridge.Wire;
using Galtarex.Net;

namespace Galtarex.Bridge;

public static class BridgeEnvelopeMapper
{
    /// <summary>
    /// Sits five bytes under the protocol's RTS payload maximum.
    /// </summary>
    private const int MaximumBridgeBodyLength = AldetoBridgeProtocol.MaximumRtsPayloadBytes - 5;

    public static GameCommandEnvelopeV2 ToEnvelope(WireOpcode opcode, ReadOnlySpan<byte> body, int commandId, int issuedTick)
    {
        if ((byte)opcode < RtsOpcodes.GamePrivateRangeStart)
            throw new ArgumentOutOfRangeException(nameof(opcode), opcode, $"only game-private opcodes ({RtsOpcodes.GamePrivateRangeStart}..255) may ride the bridge as Galtarex traffic");
        if (body.Length > MaximumBridgeBodyLength)
            throw new ArgumentOutOfRangeException(nameof(body), body.Length, $"a direct bridge body may not exceed {MaximumBridgeBodyLength} bytes");
        // The body is copied into a new array, and the opcode byte is reused unchanged as the V2
        // command type.
        return new GameCommandEnvelopeV2((GameCommandTypeV2)opcode, commandId, issuedTick, body.ToArray());
    }
}
