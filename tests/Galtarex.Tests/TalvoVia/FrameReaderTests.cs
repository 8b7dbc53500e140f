/*
 * Feeds FrameReader encoded frames and checks what Next returns. The tests cover whole frames in
 * one append, frames split across many small appends, and bad headers: frames before a bad header
 * still decode, and every later call reports Corrupt.
 */
using System.Text;
using TalvoVia;

namespace Galtarex.Tests.Engine;

public sealed class FrameReaderTests
{
    [Fact]
    public void WholeFramesComeBackInOrder()
    {
        // One buffer holds two frames back to back: an object frame 'H' with JSON text and a byte
        // frame 'W' with three bytes.
        byte[] stream = [.. Protocol.EncodeObject('H', "{\"wireVersion\":2}"), .. Protocol.EncodeBytes('W', new byte[] { 7, 0, 255 })];
        var reader = new FrameReader();
        reader.Append(stream, stream.Length);

        Assert.Equal(DecodeStatus.Frame, reader.Next(out Frame hello));
        Assert.Equal(('H', FrameType.Object, "{\"wireVersion\":2}"), (hello.Code, hello.Type, hello.Text));
        Assert.Equal(DecodeStatus.Frame, reader.Next(out Frame envelope));
        Assert.Equal(('W', FrameType.ByteLen), (envelope.Code, envelope.Type));
        Assert.Equal(new byte[] { 7, 0, 255 }, envelope.Payload);
        // With every frame consumed the reader asks for more input instead of failing.
        Assert.Equal(DecodeStatus.NeedMore, reader.Next(out _));
    }

    [Fact]
    public void FramesSplitAcrossReadsAreReassembled()
    {
        // A 5000-byte payload spans hundreds of 7-byte pieces.
        byte[] payload = Encoding.UTF8.GetBytes(new string('x', 5000));
        byte[] stream = [.. Protocol.EncodeBytes('W', payload), .. Protocol.EncodeObject('h', "{\"accepted\":true}")];
        var reader = new FrameReader();
        var frames = new List<Frame>();
        // Odd-sized pieces cut through headers and payloads alike.
        for (int offset = 0; offset < stream.Length; offset += 7)
        {
            // The last piece is shorter when the stream length is not a multiple of 7.
            byte[] piece = stream[offset..Math.Min(stream.Length, offset + 7)];
            reader.Append(piece, piece.Length);
            while (reader.Next(out Frame frame) == DecodeStatus.Frame) frames.Add(frame);
        }

        Assert.Equal(2, frames.Count);
        Assert.Equal(payload, frames[0].Payload);
        Assert.Equal("{\"accepted\":true}", frames[1].Text);
    }

    [Fact]
    public void BadHeaderIsCorruptAfterTheGoodFramesBeforeIt()
    {
        byte[] good = Protocol.EncodeObject('H', "{}");
        // Two bad six-byte headers: one with an unknown type byte, one 'B' header with an
        // oversized length.
        byte[] unknownType = [(byte)'W', (byte)'?', 0, 0, 0, 0];
        byte[] oversize = [(byte)'W', (byte)'B', 0x7F, 0xFF, 0xFF, 0xFF];
        foreach (byte[] bad in new[] { unknownType, oversize })
        {
            var reader = new FrameReader();
            byte[] stream = [.. good, .. bad, .. good];
            reader.Append(stream, stream.Length);

            // The good frame before the bad header still decodes.
            Assert.Equal(DecodeStatus.Frame, reader.Next(out _));
            Assert.Equal(DecodeStatus.Corrupt, reader.Next(out _));
            // A corrupt stream stays corrupt: the good frame behind it is never trusted.
            Assert.Equal(DecodeStatus.Corrupt, reader.Next(out _));
        }
    }
}
