/*
 * Drives a RoomDirectoryClient against a fake battlefield on a loopback TCP listener. The client
 * is polled: PumpUntil calls Pump until a condition holds or five seconds pass, while the fake
 * reads and writes frames on the accepted socket. The first test walks the exchange in order
 * (client hello, server hello, automatic listing request and reply, then a create request and its
 * reply with an owner grant). The second checks that a server reporting the match kind fails the
 * handshake.
 */
using System.Net;
using System.Net.Sockets;
using Galtarex.Net;
using TalvoVia;

namespace Galtarex.Tests.Net;

public class RoomDirectoryClientTests
{
    /// <summary>A battlefield's side of one directory connection, on a loopback port.</summary>
    private sealed class FakeBattlefield(NetworkStream stream)
    {
        /// <summary>
        /// Keeps partial data between reads, so a frame split across TCP reads is still decoded
        /// whole.
        /// </summary>
        private readonly FrameReader reader = new();
        private readonly byte[] buffer = new byte[4096];

        public async Task<Frame> NextAsync()
        {
            while (true)
            {
                // A frame that is already buffered is returned before reading again, since one
                // read can hold several frames.
                if (reader.Next(out var frame) == DecodeStatus.Frame) return frame;
                // The five-second limit makes a missing message fail the test instead of hanging
                // it.
                int read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                reader.Append(buffer, read);
            }
        }

        public async Task<RoomDirectoryRequest> RequestAsync()
        {
            // Every directory request must arrive as an envelope with the Request opcode and a
            // JSON body.
            Assert.True(WireProtocol.TryReadEnvelope(await NextAsync(), out var opcode, out var body));
            Assert.Equal(WireOpcode.Request, opcode);
            return WireProtocol.ReadJson<RoomDirectoryRequest>(body)!;
        }

        public Task SendAsync(byte[] frame) => stream.WriteAsync(frame).AsTask();

        public Task ReplyAsync(RoomDirectoryReply reply) => SendAsync(WireProtocol.EncodeJsonEnvelope(WireOpcode.Reply, reply));
    }

    private static void PumpUntil(RoomDirectoryClient client, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!done())
        {
            // The client's StatusLine becomes the failure message, so a timeout shows how far the
            // connection got.
            Assert.True(DateTime.UtcNow < deadline, client.StatusLine);
            client.Pump();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public async Task Client_handshakes_lists_and_creates_with_an_owner_grant()
    {
        // Port 0 lets the operating system choose a free port, which is then read back from
        // LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new RoomDirectoryClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        client.Connect();
        using var socket = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var battlefield = new FakeBattlefield(socket.GetStream());

        // The first frame from the client is a ClientHello object frame carrying the current wire
        // version.
        var hello = WireProtocol.ReadObjectFrame<ClientHello>(await battlefield.NextAsync());
        Assert.Equal(WireProtocol.Version, hello!.WireVersion);
        await battlefield.SendAsync(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = true, WireVersion = WireProtocol.Version, ServerKind = RoomDirectoryVerbs.BattlefieldKind, LanOwnerControl = true,
        }));
        // An accepted hello with the battlefield kind and the current version moves the client to
        // DirectoryVerified and exposes the LAN owner control flag.
        PumpUntil(client, () => client.Phase == ConnectionPhase.DirectoryVerified);
        Assert.True(client.SupportsLanOwnerControl);

        // The test sends no listing call, so the client must ask for a listing by itself once
        // verified.
        Assert.Equal(RoomDirectoryVerbs.List, (await battlefield.RequestAsync()).Verb);
        await battlefield.ReplyAsync(new RoomDirectoryReply
        {
            Kind = RoomDirectoryVerbs.Listing,
            Rooms = [new RoomDescriptor { RoomId = "r1", RoomName = "Fjord", State = RoomDirectoryReply.States.Lobby }],
        });
        // ListingVersion counts applied listings, so the first reply takes it from 0 to 1.
        PumpUntil(client, () => client.ListingVersion == 1);
        Assert.Equal("Fjord", Assert.Single(client.Rooms).RoomName);

        Assert.True(client.CreateRoom(new RoomCreateSpec { RoomName = "Mine", OwnerRole = WireRole.Challenger, Seats = "open" }));
        var create = await battlefield.RequestAsync();
        Assert.Equal((RoomDirectoryVerbs.Create, "Mine", WireRole.Challenger), (create.Verb, create.Spec.RoomName, create.Spec.OwnerRole));
        await battlefield.ReplyAsync(new RoomDirectoryReply
        {
            Kind = RoomDirectoryVerbs.Created, Room = new RoomDescriptor { RoomId = "r2", RoomName = "Mine" }, LanOwnerGrant = "grant-2",
        });
        PumpUntil(client, () => client.CreatedRoom is not null);
        Assert.Equal(("r2", "grant-2"), (client.CreatedRoom!.RoomId, client.CreatedOwnerGrant));
        // Consuming the created room also clears the owner grant, so it is handed out only once.
        client.ConsumeCreatedRoom();
        Assert.Null(client.CreatedOwnerGrant);
    }

    [Fact]
    public async Task A_match_server_is_not_taken_for_a_battlefield()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new RoomDirectoryClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        client.Connect();
        using var socket = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var server = new FakeBattlefield(socket.GetStream());
        // The client's hello is read and discarded; only the server's reply matters here.
        await server.NextAsync();

        await server.SendAsync(WireProtocol.EncodeServerHello(new ServerHello
        {
            Accepted = true, WireVersion = WireProtocol.Version, ServerKind = ServerKinds.Match,
        }));

        // The match-server kind moves the client to Failed with a reason that names a match
        // server, and listing requests are refused from then on.
        PumpUntil(client, () => client.Phase == ConnectionPhase.Failed);
        Assert.Contains("match server", client.Failure);
        Assert.False(client.RequestListing());
    }
}
