using System.Net.WebSockets;
using System.Text.Json;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Host.Battlefield;
using Galtarex.Net;
using Talnodor.Aldeto.Bridge;
using Talnodor.Platform.Sdk.Galtarex;
using TalvoVia;

namespace Galtarex.Tests.PlatformStandIn;

/// <summary>The platform jobs of the SDK, the accounts and the public worker client, run against the stand-in.</summary>
public sealed class PlatformJobsTests : IAsyncLifetime
{
    private static readonly GaltarexReleaseIdentity Release = new("galtarex-test", "stand-in", "0f8fad5b-d9cb-469f-a165-70867728950e", new string('c', 64), 1, 1);
    private static readonly string Scenario = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "scenarios", "proving-ground.json"));
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-platform-").FullName;
    private StandIn _platform = null!;

    // The test itself pays: every wallet starts with 100 (the stand-in's own default is unpaid).
    public async Task InitializeAsync() => _platform = await StandIn.StartAsync(startingBalance: 100);

    public async Task DisposeAsync()
    {
        await _platform.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    private static GaltarexWorkerHeartbeat Beat(bool bridgeReady = false) => new("worker-1", Release, 2, 0, false, true, bridgeReady);

    private async Task<(PublicWorkerClient Worker, string PeerSecret)> WorkerAsync(bool bridgeReady = false)
    {
        var (keyId, _, secret, peerSecret) = await _platform.RegisterWorkerAsync("worker-1");
        var worker = new PublicWorkerClient(_platform.Address, "dev", "worker-1", keyId, secret);
        Assert.True((await worker.PublishScenariosAsync([new GaltarexScenarioPublication(Scenario, Release, null)], default)).IsSuccess);
        Assert.True((await worker.HeartbeatAsync(Beat(bridgeReady), default)).IsSuccess);
        return (worker, peerSecret);
    }

    private static async Task<GaltarexRoom> CreateAsync(GaltarexClient owner, string ownerId, int stake, int fee)
    {
        GaltarexScenario published = Assert.Single((await owner.ScenariosAsync()).Value!);
        var created = await owner.CreateAsync(new GaltarexCreateRoomRequest(Guid.NewGuid(), "Yard", published.Id, published.Revision,
            published.Sha256, ownerId, stake, fee, [.. Enumerable.Repeat("open", published.ChallengerSlots)], Release));
        Assert.True(created.IsSuccess, created.Error?.Message);
        return created.Value!;
    }

    private static async Task<byte[]> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[4096];
        ValueWebSocketReceiveResult received = await socket.ReceiveAsync(buffer.AsMemory(), default).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return buffer[..received.Count];
    }

    [Fact]
    public async Task SignIn_TheCodeFromTheLinkPageSignsInStoresTheSessionAndSignsOut()
    {
        var config = new GaltarexAccountsConfig { Environment = "dev", PlatformBaseUrl = _platform.Address.ToString(), DataDirectory = _directory };
        using var accounts = new AccountService(config);

        accounts.BeginSignIn(await _platform.DeviceCodeAsync(accounts.DeviceCodeUrl, "Ada"));
        for (int i = 0; i < 200 && accounts.Snapshot.Phase == AccountPhase.Exchanging; i++) await Task.Delay(25);
        AccountSnapshot signedIn = accounts.Snapshot;
        var rooms = await accounts.Matches.RoomsAsync();
        using (var restarted = new AccountService(config))
            Assert.Equal(("user", "Ada"), (restarted.Snapshot.Identity.Kind, restarted.Snapshot.Identity.DisplayName));
        accounts.SignOut();
        var signedOut = await accounts.Matches.RoomsAsync();

        Assert.Equal((AccountPhase.SignedIn, "Ada"), (signedIn.Phase, signedIn.Identity.DisplayName));
        Assert.StartsWith(_platform.Address.ToString(), accounts.DeviceCodeUrl);
        Assert.True(rooms.IsSuccess);
        Assert.Equal("sign_in_required", signedOut.Error?.Code);
        Assert.Equal("guest", accounts.Snapshot.Identity.Kind);
    }

    [Fact]
    public async Task PublicRoom_IsCreatedJoinedRelayedToTheWorkerStartedAndSettled()
    {
        (PublicWorkerClient worker, _) = await WorkerAsync();
        using var owned = worker;
        var (masterId, masterHttp) = await _platform.SignInAsync("Ada");
        var (challengerId, challengerHttp) = await _platform.SignInAsync("Bo");
        var master = new GaltarexClient(masterHttp, "dev");
        var challenger = new GaltarexClient(challengerHttp, "dev");

        GaltarexRoom room = await CreateAsync(master, masterId, stake: 50, fee: 10);
        GaltarexWorkerAssignment assignment = Assert.Single((await worker.HeartbeatAsync(Beat(), default)).Value!.Rooms);
        var joined = await challenger.JoinAsync(room.Id, new GaltarexJoinRoomRequest(Guid.NewGuid(), challengerId, Release, 10, true));
        var dispatcher = new MainThreadDispatcher();
        var players = new List<PeerConnection>();
        var relayed = new List<(GaltarexVerifiedSeat Seat, byte[] FirstBytes)>();
        foreach (var (client, role) in new[] { (master, "master"), (challenger, "challenger") })
        {
            GaltarexAdmissionTicket ticket = (await client.TicketAsync(room.Id, new GaltarexTicketRequest(role, Release))).Value!;
            PeerConnection player = await PeerConnection.ConnectRelayAsync(ticket.RelayUri, ticket.Ticket, dispatcher, TimeSpan.FromSeconds(10));
            players.Add(player);
            player.Start();
            player.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }));
            GaltarexRelayOffer offer = Assert.Single((await worker.HeartbeatAsync(Beat(), default)).Value!.Connections);
            (ClientWebSocket socket, GaltarexVerifiedSeat seat) = await worker.ConnectAsync(offer, default);
            relayed.Add((seat, await ReceiveAsync(socket)));
        }
        var started = await master.StartAsync(room.Id, Guid.NewGuid());
        GaltarexWorkerAssignment running = Assert.Single((await worker.HeartbeatAsync(Beat(), default)).Value!.Rooms);
        Guid challengerSeat = joined.Value!.Seats.Single(seat => seat.UserId == challengerId).Id;
        var settled = await worker.ResultAsync(new GaltarexSettlementRequest(Guid.NewGuid(), room.Id, 0, "dev", "victory", room.ScenarioHash,
            Release, new string('e', 64), 1200, 60, [new GaltarexAward(challengerSeat, challengerId, challengerId, 45)], 15, 0, 0), default);
        var listing = await master.RoomsAsync();
        players.ForEach(player => player.Dispose());

        Assert.Equal(GaltarexRoomState.Lobby, assignment.Room.State);
        Assert.Equal(GaltarexRoomState.Lobby, joined.Value.State);
        Assert.Equal([("master", "Ada"), ("challenger", "Bo")], relayed.Select(value => (value.Seat.Role, value.Seat.DisplayName)));
        Assert.All(relayed, value => Assert.Equal(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }), value.FirstBytes));
        Assert.Equal(GaltarexRoomState.Running, started.Value!.State);
        Assert.Equal([50, 10], running.Participants.Select(participant => participant.ReservedAmount));
        Assert.Equal(GaltarexRoomState.Settled, settled.Value!.State);
        Assert.Empty(listing.Value!);
    }

    [Fact]
    public async Task PublicRoom_AnUnpaidStakeOrAnotherReleaseIsRefused()
    {
        await using StandIn unpaid = await StandIn.StartAsync();
        var (keyId, _, secret, _) = await unpaid.RegisterWorkerAsync("worker-1");
        using var worker = new PublicWorkerClient(unpaid.Address, "dev", "worker-1", keyId, secret);
        await worker.PublishScenariosAsync([new GaltarexScenarioPublication(Scenario, Release, null)], default);
        await worker.HeartbeatAsync(Beat(), default);
        var (ownerId, http) = await unpaid.SignInAsync("Ada");
        var owner = new GaltarexClient(http, "dev");
        GaltarexScenario published = Assert.Single((await owner.ScenariosAsync()).Value!);
        GaltarexCreateRoomRequest Request(int stake, GaltarexReleaseIdentity release) => new(Guid.NewGuid(), "Yard", published.Id,
            published.Revision, published.Sha256, ownerId, stake, 0, ["open", "open", "open"], release);

        var staked = await owner.CreateAsync(Request(50, Release));
        var foreign = await owner.CreateAsync(Request(0, Release with { SimulationToken = Guid.NewGuid().ToString("N") }));
        var free = await owner.CreateAsync(Request(0, Release));

        Assert.Equal("payment_required", staked.Error?.Code);
        Assert.Equal("release_unsupported", foreign.Error?.Code);
        Assert.Equal(GaltarexRoomState.Spawning, free.Value!.State);
    }

    [Fact]
    public async Task CrossPlaySeat_TheWorkerPassesTheAldetoHandshakeOverTheRelayOnlyWithItsPeerSecret()
    {
        (PublicWorkerClient worker, string peerSecret) = await WorkerAsync(bridgeReady: true);
        using var owned = worker;
        var (ownerId, http) = await _platform.SignInAsync("Ada");
        var owner = new GaltarexClient(http, "dev");
        GaltarexRoom room = await CreateAsync(owner, ownerId, stake: 0, fee: 0);
        await worker.HeartbeatAsync(Beat(bridgeReady: true), default);

        // The worker's side of a cross-play seat, as PublicBattlefieldWorker opens it.
        async Task<(PeerHandshakeAck? Ack, Exception? Error)> AdmitAsync(string secret)
        {
            var ticket = (await owner.TicketAsync(room.Id, new GaltarexTicketRequest("master", Release) { ClientKind = "aldeto" })).Value!;
            using PeerConnection player = await PeerConnection.ConnectRelayAsync(ticket.RelayUri, ticket.Ticket, new MainThreadDispatcher(), TimeSpan.FromSeconds(10));
            GaltarexRelayOffer offer = Assert.Single((await worker.HeartbeatAsync(Beat(bridgeReady: true), default)).Value!.Connections);
            (ClientWebSocket socket, GaltarexVerifiedSeat seat) = await worker.ConnectAsync(offer, default);
            await using var peer = new AldetoPeerConnection(new AldetoBridgeOptions
            {
                Host = "relay", Kid = "worker-1", Secret = secret, InstanceType = "galtarex", ContentHash = Release.ContentHash,
                Capabilities = [GaltarexBridgeProtocol.Capability],
                HandshakeExtra = new Dictionary<string, JsonElement> { ["galtarex"] = JsonSerializer.SerializeToElement(seat.BridgeGrant, new JsonSerializerOptions(JsonSerializerDefaults.Web)) },
            }, null, _ => Task.FromResult<Stream>(new GaltarexBinaryWebSocketStream(socket)));
            Exception? error = await Record.ExceptionAsync(() => peer.ConnectAsync());
            return (peer.HandshakeAck, error);
        }

        var admitted = await AdmitAsync(peerSecret);
        var forged = await AdmitAsync(new string('0', 64));

        Assert.Null(admitted.Error);
        Assert.Equal([GaltarexBridgeProtocol.Capability], admitted.Ack!.Capabilities);
        Assert.Equal(PeerHandshakeRejectReason.AuthFailed, Assert.IsType<AldetoPeerHandshakeException>(forged.Error).Reason);
    }
}
