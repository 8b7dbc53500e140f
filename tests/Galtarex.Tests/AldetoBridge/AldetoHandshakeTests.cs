/*
 * Plays the relay side of a peer connection on a loopback listener whose port the OS picks. Each
 * test starts ConnectAsync without awaiting it, accepts the socket and reads the HandshakeV2
 * frame. It checks the frame's HMAC signature, then answers with an ack, a rejection or a hang-up,
 * and asserts the peer's state, events or exception. The first test also checks how RTS commands
 * are framed once the peer is admitted. A theory checks that caller metadata may not reuse
 * handshake field names.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talnodor.Aldeto.Bridge;
using Talnodor.Aldeto.Bridge.Hmac;
using Talnodor.Aldeto.Bridge.Wire;

namespace Galtarex.Tests.AldetoBridge;

/// <summary>A peer connection against a relay played by the test on a loopback port.</summary>
public sealed class AldetoHandshakeTests : IAsyncDisposable
{
    private const string Secret = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Port 0 lets the OS choose a free port; Options later reads the real port back from
    /// LocalEndpoint.
    /// </summary>
    private readonly TcpListener _relay = new(IPAddress.Loopback, 0);

    /// <summary>
    /// Starting in the constructor assigns the port before Options is called, and xUnit builds a
    /// new instance per test, so each test gets its own listener.
    /// </summary>
    public AldetoHandshakeTests() => _relay.Start();

    public ValueTask DisposeAsync()
    {
        _relay.Stop();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// HandshakeExtra adds a "galtarex" object with seat 2, which the first test expects to find at
    /// the top level of the sent handshake JSON.
    /// </summary>
    private AldetoBridgeOptions Options() => new()
    {
        Host = IPAddress.Loopback.ToString(),
        Port = ((IPEndPoint)_relay.LocalEndpoint).Port,
        Kid = "worker-1",
        Secret = Secret,
        InstanceType = "galtarex",
        ContentHash = "abc",
        Capabilities = ["galtarex.match.v1"],
        HandshakeExtra = new Dictionary<string, JsonElement> { ["galtarex"] = JsonSerializer.SerializeToElement(new { seat = 2 }) },
        HandshakeTimeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Builds the whole frame (sequence 1, tick 0) in memory, then writes it to the socket in one
    /// call; the snapshot test relies on that tick 0.
    /// </summary>
    private static async Task SendAsync(Stream stream, LockstepMessageType type, byte[] payload)
    {
        using var frame = new MemoryStream();
        LockstepEnvelope.Write(frame, type, 1, 0, payload);
        await stream.WriteAsync(frame.ToArray());
    }

    /// <summary>Reads the handshake and checks its signature as the server would.</summary>
    private static async Task<(JsonObject Handshake, bool Verified, bool VerifiedWithOtherSecret)> ReceiveHandshakeAsync(Stream stream)
    {
        // The null-forgiving access fails the test if the peer closed the stream before a frame
        // arrived.
        var frame = await LockstepEnvelope.TryReadAsync(stream);
        Assert.Equal(LockstepMessageType.HandshakeV2, frame!.Value.Type);
        var handshake = JsonNode.Parse(frame.Value.Payload)!.AsObject();
        var signature = handshake["signature"]!.GetValue<string>();
        // The handshake is cloned so that blanking the signature for hashing leaves the returned
        // handshake intact.
        var unsigned = handshake.DeepClone().AsObject();
        unsigned["signature"] = string.Empty;
        // The body hash covers the JSON with its signature field blanked, which is the form the
        // signer must have hashed.
        var bodyHash = AldetoHmac.ComputeBodyHash(unsigned.ToJsonString());
        var unixSeconds = handshake["unixSeconds"]!.GetValue<long>();
        // A second check uses a case-changed copy of the secret; callers expect it to fail, which
        // shows the signature depends on the exact secret text.
        return (handshake,
            AldetoHmac.Verify(signature, Secret, unixSeconds, "PEER", "/peer/handshake", bodyHash),
            AldetoHmac.Verify(signature, Secret.ToUpperInvariant(), unixSeconds, "PEER", "/peer/handshake", bodyHash));
    }

    [Fact]
    public async Task ConnectAsync_SendsASignedHandshakeAndIsAdmittedByTheAck()
    {
        await using var peer = new AldetoPeerConnection(Options());
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // HandshakeAckReceived.
        var raised = new TaskCompletionSource<PeerHandshakeAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.HandshakeAckReceived += (_, args) => raised.TrySetResult(args.Ack);

        // Not awaited yet: the connect completes only after the ack, which the test sends once it
        // has accepted the socket and read the handshake.
        var connecting = peer.ConnectAsync();
        using var server = await _relay.AcceptTcpClientAsync();
        var stream = server.GetStream();
        var (handshake, verified, verifiedWithOtherSecret) = await ReceiveHandshakeAsync(stream);
        await SendAsync(stream, LockstepMessageType.HandshakeV2,
            Encoding.UTF8.GetBytes("""{"accepted":true,"serverVersion":"9","capabilities":["galtarex.match.v1"]}"""));
        await connecting;

        Assert.True(verified);
        Assert.False(verifiedWithOtherSecret);
        Assert.Equal("worker-1", handshake["kid"]!.GetValue<string>());
        // Caller metadata sits beside the handshake's own fields.
        Assert.Equal(2, handshake["galtarex"]!["seat"]!.GetValue<int>());
        Assert.True(peer.IsConnected);
        Assert.Equal(["galtarex.match.v1"], peer.HandshakeAck!.Capabilities);
        // The event and the HandshakeAck property must carry the same ack instance.
        Assert.Same(peer.HandshakeAck, await raised.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // Once admitted, game-private traffic rides RTS command frames.
        await peer.SendRtsRawAsync(GameCommandTypeV2.Game_0xFF, new byte[] { 5, 6 });
        var command = await LockstepEnvelope.TryReadAsync(stream);
        Assert.Equal(LockstepMessageType.GameCommandV2, command!.Value.Type);
        var envelope = GameCommandEnvelopeV2.FromBytes(command.Value.Payload);
        // The first RTS command after admission carries command id 1.
        Assert.Equal((GameCommandTypeV2.Game_0xFF, 1), (envelope.CommandType, envelope.CommandId));
        Assert.Equal(new byte[] { 5, 6 }, envelope.Payload);
    }

    [Fact]
    public async Task ConnectAsync_KeepsTheConnectionWhenTheConnectTokenFiresAfterAdmission()
    {
        await using var peer = new AldetoPeerConnection(Options());
        // Completes with the tick of the first snapshot the peer reports; SendAsync frames every
        // message with tick 0.
        var snapshot = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        peer.SnapshotReceived += (_, args) => snapshot.TrySetResult(args.Tick);
        using var connectTimeout = new CancellationTokenSource();

        var connecting = peer.ConnectAsync(connectTimeout.Token);
        using var server = await _relay.AcceptTcpClientAsync();
        var stream = server.GetStream();
        await ReceiveHandshakeAsync(stream);
        await SendAsync(stream, LockstepMessageType.HandshakeV2, Encoding.UTF8.GetBytes("""{"accepted":true}"""));
        await connecting;
        // The connect timeout only bounds the connect; firing later must not end the admitted connection.
        connectTimeout.Cancel();

        Assert.True(peer.IsConnected);
        // This snapshot is sent after the token was cancelled, so receiving it shows the read loop
        // survived the cancellation.
        await SendAsync(stream, LockstepMessageType.Snapshot, [1, 2, 3]);
        Assert.Equal(0, await snapshot.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ConnectAsync_ThrowsTheServersRejectReason()
    {
        await using var peer = new AldetoPeerConnection(Options());

        var connecting = peer.ConnectAsync();
        using var server = await _relay.AcceptTcpClientAsync();
        var stream = server.GetStream();
        await ReceiveHandshakeAsync(stream);
        await SendAsync(stream, LockstepMessageType.HandshakeV2, Encoding.UTF8.GetBytes("""{"accepted":false,"rejectReason":"authFailed"}"""));

        // The rejectReason string "authFailed" comes back as the AuthFailed enum value on the
        // exception.
        var error = await Assert.ThrowsAsync<AldetoPeerHandshakeException>(() => connecting);
        Assert.Equal(PeerHandshakeRejectReason.AuthFailed, error.Reason);
        // A rejected handshake leaves HandshakeAck unset.
        Assert.Null(peer.HandshakeAck);
    }

    [Fact]
    public async Task ConnectAsync_ThrowsConnectionClosedWhenTheServerHangsUpBeforeAnAck()
    {
        await using var peer = new AldetoPeerConnection(Options());

        var connecting = peer.ConnectAsync();
        // Leaving this using block closes the socket after the handshake is read and before any
        // ack is sent.
        using (var server = await _relay.AcceptTcpClientAsync())
            await ReceiveHandshakeAsync(server.GetStream());

        var error = await Assert.ThrowsAsync<AldetoPeerHandshakeException>(() => connecting);
        Assert.Equal(PeerHandshakeRejectReason.ConnectionClosed, error.Reason);
    }

    /// <summary>
    /// "Signature" differs from the handshake's "signature" only in case, and a whitespace-only key
    /// is refused as well.
    /// </summary>
    [Theory]
    [InlineData("Signature")]
    [InlineData("kid")]
    [InlineData(" ")]
    public void AHandshakeFieldCannotBeShadowedByCallerMetadata(string key)
    {
        // The with expression copies the options and replaces only HandshakeExtra.
        var options = Options() with { HandshakeExtra = new Dictionary<string, JsonElement> { [key] = JsonSerializer.SerializeToElement("x") } };

        // The refusal happens in the constructor, before any connection is attempted.
        Assert.Throws<ArgumentException>(() => new AldetoPeerConnection(options));
    }
}
