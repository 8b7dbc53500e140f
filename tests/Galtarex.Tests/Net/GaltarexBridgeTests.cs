/*
 * Runs two GaltarexBridgeSession ends over a pair of in-memory links, where each send calls the
 * peer link's receive event directly, so a send has been delivered by the time it returns. The
 * tests check that a large body is split into fragments and rebuilt whole, that each side refuses
 * opcodes meant for the other side, and that BridgeEnvelopeMapper limits opcodes and body size.
 * All sessions in a test share one binding.
 */
using Galtarex.Bridge;
using Galtarex.Net;
using Talnodor.Aldeto.Bridge;
using Talnodor.Aldeto.Bridge.Wire;
using Talnodor.Platform.Sdk.Galtarex;

namespace Galtarex.Tests.Net;

public class GaltarexBridgeTests
{
    /// <summary>One end of an in-memory Aldeto link: what one end sends, the other receives.</summary>
    private sealed class MemoryLink : IBridgeLink
    {
        /// <summary>
        /// Must be set before SendRtsRawAsync, which dereferences it; Pair sets both links to point
        /// at each other.
        /// </summary>
        public MemoryLink? Peer { get; set; }
        public event EventHandler<PeerCommandReceivedEventArgs>? RtsFrameReceived;
        public event EventHandler<PeerDisconnectedEventArgs>? Disconnected;
        public bool IsConnected { get; private set; }
        public int FramesSent { get; private set; }
        /// <summary>
        /// The Galtarex capability is listed only after ConnectAsync and disappears again after
        /// DisconnectAsync.
        /// </summary>
        public IReadOnlyList<string> NegotiatedCapabilities => IsConnected ? [GaltarexBridgeProtocol.Capability] : [];

        public Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task SendRtsRawAsync(GameCommandTypeV2 opcode, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken = default)
        {
            // The running count also becomes the envelope's command id, so the frames of one link
            // are numbered from 1.
            FramesSent++;
            Peer!.RtsFrameReceived?.Invoke(Peer, new PeerCommandReceivedEventArgs(
                new GameCommandEnvelopeV2(opcode, FramesSent, 0, payload.ToArray())));
            return Task.CompletedTask;
        }

        public Task DisconnectAsync()
        {
            // Disconnected is raised only on the transition out of the connected state, so a
            // second DisconnectAsync raises nothing.
            if (IsConnected) Disconnected?.Invoke(this, new PeerDisconnectedEventArgs(null));
            IsConnected = false;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The expiry is thirty seconds ahead, which leaves room for each test to finish well inside
    /// the binding's lifetime.
    /// </summary>
    private static GaltarexBridgeBinding Binding() => new(
        "dev", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "vex_1", "challenger",
        new GaltarexReleaseIdentity("r1", "1.0.0", Guid.NewGuid().ToString(), new string('a', 64), 1, 1),
        DateTimeOffset.UtcNow.AddSeconds(30));

    private static (MemoryLink, MemoryLink) Pair()
    {
        MemoryLink match = new(), seat = new();
        match.Peer = seat;
        seat.Peer = match;
        return (match, seat);
    }

    [Fact]
    public async Task A_large_body_crosses_in_fragments_and_arrives_whole()
    {
        var binding = Binding();
        var (matchLink, seatLink) = Pair();
        await using var match = new GaltarexBridgeSession(matchLink, binding);
        // matchSide: false makes this the seat end; the match end above uses the default.
        await using var seat = new GaltarexBridgeSession(seatLink, binding, matchSide: false);
        await match.ConnectAsync();
        await seat.ConnectAsync();
        // Byte i is i mod 256, so a fragment delivered out of order or dropped changes the rebuilt
        // body.
        var snapshot = Enumerable.Range(0, 40_000).Select(i => (byte)i).ToArray();

        await match.SendAsync((byte)WireOpcode.Snapshot, snapshot);
        await seat.SendAsync((byte)WireOpcode.ChallengerInput,
            WirePayloads.WriteChallengerInput(1f, 0f, ChallengerInputFlags.Run, 0f, 0f));

        // Only frames sent by the match link count here: the 40,000-byte snapshot went out as
        // three RTS frames, and the seat's input used the other link.
        Assert.Equal(3, matchLink.FramesSent);
        var received = await seat.Messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((byte)WireOpcode.Snapshot, received.Opcode);
        // The seat must read the snapshot back as one message with the original opcode and every
        // byte in order.
        Assert.Equal(snapshot, received.Body.ToArray());
        var input = await match.Messages.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((byte)WireOpcode.ChallengerInput, input.Opcode);
    }

    [Fact]
    public async Task A_frame_from_the_wrong_side_ends_the_session()
    {
        var binding = Binding();
        var (left, right) = Pair();
        // Both ends believe they are the match, so each refuses what the other sends.
        await using var sender = new GaltarexBridgeSession(left, binding);
        await using var receiver = new GaltarexBridgeSession(right, binding);
        await sender.ConnectAsync();
        await receiver.ConnectAsync();

        await sender.SendAsync((byte)WireOpcode.Snapshot, new byte[] { 1, 2, 3 });

        // The receiving session must fault its message channel with an IOException and drop its
        // own link.
        await Assert.ThrowsAsync<IOException>(() => receiver.Messages.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(right.IsConnected);
        // A seat may not send what only the match sends: the encoder refuses before anything leaves.
        await using var seat = new GaltarexBridgeSession(new MemoryLink { Peer = new MemoryLink() }, binding, matchSide: false);
        await seat.ConnectAsync();
        await Assert.ThrowsAsync<ArgumentException>(() => seat.SendAsync((byte)WireOpcode.Snapshot, new byte[] { 1 }));
    }

    [Fact]
    public void Envelope_mapper_wraps_game_opcodes_and_refuses_others()
    {
        var body = WirePayloads.WriteEntityId(42);
        // The envelope is serialized to bytes and parsed again, so command id 7 and issued tick 99
        // must survive the byte form.
        var envelope = GameCommandEnvelopeV2.FromBytes(BridgeEnvelopeMapper.ToEnvelope(WireOpcode.Possess, body, 7, 99).ToBytes());

        Assert.Equal((byte)WireOpcode.Possess, (byte)envelope.CommandType);
        Assert.Equal((7, 99), (envelope.CommandId, envelope.IssuedTick));
        Assert.True(WirePayloads.TryReadEntityId(envelope.Payload, out var target) && target == 42);
        // A byte value outside the game opcodes is refused instead of being wrapped.
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeEnvelopeMapper.ToEnvelope((WireOpcode)0x52, body, 1, 1));
        // A body exactly MaximumRtsPayloadBytes long is refused, so the mapper's body limit is
        // below the raw RTS payload cap.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            BridgeEnvelopeMapper.ToEnvelope(WireOpcode.Snapshot, new byte[AldetoBridgeProtocol.MaximumRtsPayloadBytes], 1, 1));
    }
}
