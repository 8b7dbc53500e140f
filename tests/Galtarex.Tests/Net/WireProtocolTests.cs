/*
 * Round-trips Galtarex wire messages through TalvoVia framing. Hellos travel as object frames;
 * other messages travel as envelope frames that carry an opcode byte and a body, often JSON. The
 * tests check the size cap on both encode and read, refusal of foreign frames, a JSON body that
 * keeps unknown fields and hides the owner grant from ToString, and range checks on skill casts
 * and challenger input.
 */
using System.Text.Json;
using Galtarex.Net;
using TalvoVia;

namespace Galtarex.Tests.Net;

public class WireProtocolTests
{
    /// <summary>
    /// Fails the test unless the bytes decode to one complete frame.
    /// </summary>
    private static Frame Decode(byte[] bytes)
    {
        var reader = new FrameReader();
        reader.Append(bytes, bytes.Length);
        Assert.Equal(DecodeStatus.Frame, reader.Next(out var frame));
        return frame;
    }

    [Fact]
    public void Hellos_round_trip_as_object_frames()
    {
        var client = WireProtocol.ReadObjectFrame<ClientHello>(
            Decode(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = WireProtocol.Version })));
        // The current wire version is 2.
        Assert.Equal(2, client!.WireVersion);

        var server = WireProtocol.ReadObjectFrame<ServerHello>(Decode(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = true, WireVersion = WireProtocol.Version, ServerKind = ServerKinds.Battlefield, LanOwnerControl = true,
        })));
        // AgreesWithCurrentWire follows the version: the same hello with version 1 no longer
        // agrees.
        Assert.True(server!.AgreesWithCurrentWire);
        Assert.True(server.LanOwnerControl);
        Assert.False((server with { WireVersion = 1 }).AgreesWithCurrentWire);
    }

    [Fact]
    public void Join_request_rides_an_envelope_and_keeps_unknown_fields()
    {
        // Extra holds fields the type does not declare, so a later field such as "future" survives
        // the round trip.
        var request = new JoinRequest
        {
            Role = WireRole.Challenger,
            DisplayName = "Ada",
            LanOwnerGrant = "grant-1",
            Compat = new JoinCompat { WireVersion = WireProtocol.Version, SimCoreToken = "sim-1" },
            Loadout = new ChallengerLoadout { ClassId = "launcher" },
            Extra = new() { ["future"] = JsonSerializer.SerializeToElement(7) },
        };

        var frame = Decode(WireProtocol.EncodeJsonEnvelope(WireOpcode.JoinRequest, request));

        Assert.True(WireProtocol.TryReadEnvelope(frame, out var opcode, out var body));
        Assert.Equal(WireOpcode.JoinRequest, opcode);
        var read = WireProtocol.ReadJson<JoinRequest>(body)!;
        Assert.Equal(("Ada", "grant-1", "launcher", "sim-1"),
            (read.DisplayName, read.LanOwnerGrant, read.Loadout!.ClassId, read.Compat.SimCoreToken));
        Assert.Equal(7, read.Extra!["future"].GetInt32());
        // ToString must not show the owner grant.
        Assert.DoesNotContain("grant-1", read.ToString());
    }

    [Fact]
    public void A_body_over_the_frame_cap_is_refused_both_ways()
    {
        // The body is one byte over the cap: the throwing encoder rejects it, and the Try form
        // returns false.
        var tooLong = new byte[WireProtocol.MaxFrameBodyLength + 1];
        Assert.Throws<ArgumentOutOfRangeException>(() => WireProtocol.EncodeEnvelope(WireOpcode.Snapshot, tooLong));
        Assert.False(WireProtocol.TryEncodeEnvelope(WireOpcode.Snapshot, tooLong, out var refused));
        // A refused encode gives an empty array rather than null; a body exactly at the cap is
        // accepted.
        Assert.Empty(refused);
        Assert.True(WireProtocol.TryEncodeEnvelope(WireOpcode.Snapshot, new byte[WireProtocol.MaxFrameBodyLength], out _));

        // A peer that frames an oversize envelope anyway is not parsed.
        var payload = new byte[tooLong.Length + 1];
        // The hand-built payload is an opcode byte followed by a body one byte over the cap,
        // framed with Protocol.EncodeBytes so the WireProtocol checks are skipped; TryReadEnvelope
        // must still refuse it.
        payload[0] = (byte)WireOpcode.Snapshot;
        Assert.False(WireProtocol.TryReadEnvelope(Decode(Protocol.EncodeBytes(WireProtocol.EnvelopeCode, payload)), out _, out _));
    }

    [Fact]
    public void Envelopes_refuse_foreign_frames_and_low_opcodes()
    {
        // An object frame that uses the envelope code, and a bytes frame under another code, are
        // both refused.
        Assert.False(WireProtocol.TryReadEnvelope(Decode(Protocol.EncodeObject(WireProtocol.EnvelopeCode, "{}")), out _, out _));
        Assert.False(WireProtocol.TryReadEnvelope(Decode(Protocol.EncodeBytes('X', [(byte)WireOpcode.Ping])), out _, out _));
        // A bytes frame holding only a low opcode byte is refused, as the test name requires.
        Assert.False(WireProtocol.TryReadEnvelope(Decode(Protocol.EncodeBytes(WireProtocol.EnvelopeCode, [0x10])), out _, out _));
        // Truncated JSON gives null rather than an exception.
        Assert.Null(WireProtocol.ReadJson<JoinRequest>(new byte[] { (byte)'{' }));
    }

    [Fact]
    public void Cast_skill_body_checks_slot_and_target()
    {
        // Slot 3 and the target point (1.5, -2) must come back unchanged.
        Assert.True(WirePayloads.TryWriteCastSkill(3, 1.5f, -2f, out var body));
        Assert.True(WirePayloads.TryReadCastSkill(body, out var slot, out var x, out var z));
        Assert.Equal(((byte)3, 1.5f, -2f), (slot, x, z));

        // Valid slots run from 0 to SkillSlots - 1, so SkillSlots itself is refused; a NaN target
        // is refused too.
        Assert.False(WirePayloads.TryWriteCastSkill(WireLoadout.SkillSlots, 0f, 0f, out _));
        Assert.False(WirePayloads.TryWriteCastSkill(0, float.NaN, 0f, out _));
        // The non-Try writer still emits an out-of-range slot, and the reader refuses that body; a
        // body missing its first byte is refused as well.
        Assert.False(WirePayloads.TryReadCastSkill(WirePayloads.WriteCastSkill(WireLoadout.SkillSlots, 0f, 0f), out _, out _, out _));
        Assert.False(WirePayloads.TryReadCastSkill(body.AsSpan(1), out _, out _, out _));
    }

    [Fact]
    public void Challenger_input_carries_the_client_bits_the_host_reads()
    {
        // Run and Attack are written together with a move of (0.5, -1) and an aim of (1, 0).
        var body = WirePayloads.WriteChallengerInput(0.5f, -1f, ChallengerInputFlags.Run | ChallengerInputFlags.Attack, 1f, 0f);

        Assert.True(WirePayloads.TryReadChallengerInput(body, out var moveX, out var moveZ, out var flags, out var aimX, out _));
        Assert.Equal((0.5f, -1f, 1f), (moveX, moveZ, aimX));
        // The read flags are compared by meaning rather than by the set written: they must include
        // Stop and TaggedActionWindow and exclude Dash.
        Assert.True(flags.HasFlag(ChallengerInputFlags.Stop) && flags.HasFlag(ChallengerInputFlags.TaggedActionWindow));
        Assert.False(flags.HasFlag(ChallengerInputFlags.Dash));
        // A non-finite move value makes the body unreadable.
        Assert.False(WirePayloads.TryReadChallengerInput(
            WirePayloads.WriteChallengerInput(float.PositiveInfinity, 0f, ChallengerInputFlags.None, 0f, 0f), out _, out _, out _, out _, out _));
    }
}
