/*
 * Round-trips command envelopes through lockstep frames held in memory streams, with no socket
 * involved. The tests check that header fields and payload survive, that a frame with a flipped
 * byte is rejected, and that truncated command bytes throw. They also check that the largest RTS
 * payload exactly fills a frame.
 */
using Talnodor.Aldeto.Bridge.Wire;

namespace Galtarex.Tests.AldetoBridge;

public sealed class AldetoWireTests
{
    /// <summary>
    /// Wraps the command bytes in a frame with sequence 7 and tick 42, values the round-trip test
    /// asserts.
    /// </summary>
    private static byte[] Frame(GameCommandEnvelopeV2 command)
    {
        using var stream = new MemoryStream();
        LockstepEnvelope.Write(stream, LockstepMessageType.GameCommandV2, sequence: 7, tick: 42, command.ToBytes());
        return stream.ToArray();
    }

    [Fact]
    public void ACommandRoundTripsThroughItsLockstepFrame()
    {
        var sent = new GameCommandEnvelopeV2(GameCommandTypeV2.Game_0xFF, commandId: 3, issuedTick: 41, [1, 2, 3, 250]);

        Assert.True(LockstepEnvelope.TryRead(new MemoryStream(Frame(sent)), out var frame));
        var received = GameCommandEnvelopeV2.FromBytes(frame.Payload);

        // The frame's tick 42 is separate from the command's own issued tick 41, and each must
        // survive on its own.
        Assert.Equal((LockstepMessageType.GameCommandV2, (ushort)7, 42), (frame.Type, frame.Sequence, frame.Tick));
        Assert.Equal((sent.CommandType, sent.CommandId, sent.IssuedTick), (received.CommandType, received.CommandId, received.IssuedTick));
        Assert.Equal(sent.Payload, received.Payload);
        Assert.True(RtsOpcodes.IsGamePrivate(received.CommandType));
    }

    [Fact]
    public void ACorruptedFrameIsDropped()
    {
        var bytes = Frame(new GameCommandEnvelopeV2(GameCommandTypeV2.RtsRequest, 1, 0, [9, 9, 9]));
        // Flipping every bit of the last byte makes TryRead return false instead of throwing.
        bytes[^1] ^= 0xFF;

        Assert.False(LockstepEnvelope.TryRead(new MemoryStream(bytes), out _));
    }

    [Fact]
    public void ACommandClaimingMoreBytesThanItCarriesIsRefused()
    {
        var bytes = new GameCommandEnvelopeV2(GameCommandTypeV2.RtsRequest, 1, 0, [1, 2]).ToBytes();

        // Cutting one byte off the payload and cutting into the header are both refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => GameCommandEnvelopeV2.FromBytes(bytes.AsSpan(0, bytes.Length - 1)));
        Assert.Throws<InvalidDataException>(() => GameCommandEnvelopeV2.FromBytes(bytes.AsSpan(0, GameCommandEnvelopeV2.HeaderSize - 1)));
    }

    [Fact]
    public void TheLargestRtsPayloadStillFitsOneFrame()
    {
        var command = new GameCommandEnvelopeV2(GameCommandTypeV2.Game_0xFF, 1, 0, new byte[AldetoBridgeProtocol.MaximumRtsPayloadBytes]);

        // The maximum RTS payload plus the command header equals the frame's maximum payload
        // exactly, leaving no spare room.
        Assert.Equal(LockstepEnvelope.MaxPayloadBytes, command.ToBytes().Length);
    }
}
