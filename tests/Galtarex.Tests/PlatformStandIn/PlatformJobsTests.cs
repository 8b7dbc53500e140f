/*
 * Runs account sign-in, public-room hosting, refusals and the cross-play bridge handshake against
 * a platform that StandIn.StartAsync starts fresh for each test, with a temp directory that is
 * removed on dispose. xUnit creates one instance per test, so InitializeAsync and DisposeAsync
 * bracket every test. WorkerAsync registers "worker-1", publishes proving-ground and sends a
 * heartbeat so rooms can be created. SignedInAsync polls an AccountService until it is signed in.
 * UntilAsync pumps PublicRoomDirectory work the way a frame loop would. Relay connections and room
 * assignments reach the worker only in heartbeat replies, so each relay join is followed by a
 * heartbeat before the worker can connect.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Game;
using Galtarex.Host.Battlefield;
using Galtarex.Net;
using Talnodor.Aldeto.Bridge;
using Talnodor.Platform.Sdk.Galtarex;
using TalvoVia;

namespace Galtarex.Tests.PlatformStandIn;

/// <summary>The platform jobs of the SDK, the accounts and the public worker client, run against the stand-in.</summary>
public sealed class PlatformJobsTests : IAsyncLifetime
{
    /// <summary>
    /// This release goes with every publication, heartbeat and room request below; a copy with
    /// another SimulationToken is refused as release_unsupported.
    /// </summary>
    private static readonly GaltarexReleaseIdentity Release = new("galtarex-test", "stand-in", "0f8fad5b-d9cb-469f-a165-70867728950e", new string('c', 64), 1, 1);
    /// <summary>
    /// The shipped scenario's JSON text, read once and published unchanged.
    /// </summary>
    private static readonly string Scenario = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content", "scenarios", "proving-ground.json"));
    /// <summary>
    /// Each account service keeps its session under a DataDirectory inside this folder, so every
    /// test starts with no stored session.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("galtarex-platform-").FullName;
    private StandIn _platform = null!;

    // The test itself pays: every wallet starts with 100 (the stand-in's own default is unpaid).
    public async Task InitializeAsync() => _platform = await StandIn.StartAsync(startingBalance: 100);

    /// <summary>
    /// The platform is shut down before its data directory is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _platform.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Only the worker id, the release and bridgeReady vary; the other positional values stay the
    /// same for every heartbeat.
    /// </summary>
    private static GaltarexWorkerHeartbeat Beat(bool bridgeReady = false, GaltarexReleaseIdentity? release = null) =>
        new("worker-1", release ?? Release, 2, 0, false, true, bridgeReady);

    /// <summary>
    /// Also returns the peer secret from registration, which the cross-play test passes to the
    /// bridge as its secret.
    /// </summary>
    private async Task<(PublicWorkerClient Worker, string PeerSecret)> WorkerAsync(bool bridgeReady = false, GaltarexReleaseIdentity? release = null)
    {
        var (keyId, _, secret, peerSecret) = await _platform.RegisterWorkerAsync("worker-1");
        var worker = new PublicWorkerClient(_platform.Address, "dev", "worker-1", keyId, secret);
        // Checking success here makes a setup failure show at this point, not later at room
        // creation.
        Assert.True((await worker.PublishScenariosAsync([new GaltarexScenarioPublication(Scenario, release ?? Release, null)], default)).IsSuccess);
        Assert.True((await worker.HeartbeatAsync(Beat(bridgeReady, release), default)).IsSuccess);
        return (worker, peerSecret);
    }

    /// <summary>
    /// Uses the single published scenario and fills ChallengerSlots with "open", so the slot list
    /// is always as long as the scenario expects.
    /// </summary>
    private static async Task<GaltarexRoom> CreateAsync(GaltarexClient owner, string ownerId, int stake, int fee)
    {
        GaltarexScenario published = Assert.Single((await owner.ScenariosAsync()).Value!);
        var created = await owner.CreateAsync(new GaltarexCreateRoomRequest(Guid.NewGuid(), "Yard", published.Id, published.Revision,
            published.Sha256, ownerId, stake, fee, [.. Enumerable.Repeat("open", published.ChallengerSlots)], Release));
        Assert.True(created.IsSuccess, created.Error?.Message);
        return created.Value!;
    }

    /// <summary>
    /// Returns only the bytes of one receive call, trimmed to Count, and fails after 10 seconds.
    /// </summary>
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

        // BeginSignIn exchanges the code in the background; the loop polls for at most 200 × 25 ms
        // = 5 s while the phase is still Exchanging.
        accounts.BeginSignIn(await _platform.DeviceCodeAsync(accounts.DeviceCodeUrl, "Ada"));
        for (int i = 0; i < 200 && accounts.Snapshot.Phase == AccountPhase.Exchanging; i++) await Task.Delay(25);
        AccountSnapshot signedIn = accounts.Snapshot;
        var rooms = await accounts.Matches.RoomsAsync();
        // A second service with the same config reads the stored session back, which proves the
        // session was persisted.
        using (var restarted = new AccountService(config))
            Assert.Equal(("user", "Ada"), (restarted.Snapshot.Identity.Kind, restarted.Snapshot.Identity.DisplayName));
        accounts.SignOut();
        // After SignOut the same call must fail with sign_in_required.
        var signedOut = await accounts.Matches.RoomsAsync();

        Assert.Equal((AccountPhase.SignedIn, "Ada"), (signedIn.Phase, signedIn.Identity.DisplayName));
        Assert.StartsWith(_platform.Address.ToString(), accounts.DeviceCodeUrl);
        Assert.True(rooms.IsSuccess);
        Assert.Equal("sign_in_required", signedOut.Error?.Code);
        Assert.Equal("guest", accounts.Snapshot.Identity.Kind);
    }

    private async Task<AccountService> SignedInAsync(string name)
    {
        var accounts = new AccountService(new GaltarexAccountsConfig
        {
            Environment = "dev", PublicMatches = true, PlatformBaseUrl = _platform.Address.ToString(), DataDirectory = Path.Combine(_directory, name),
        });
        accounts.BeginSignIn(await _platform.DeviceCodeAsync(accounts.DeviceCodeUrl, name));
        // Returns after at most 5 s even if sign-in failed; such a failure shows up in later
        // assertions.
        for (int i = 0; i < 200 && accounts.Snapshot.Phase != AccountPhase.SignedIn; i++) await Task.Delay(25);
        return accounts;
    }

    /// <summary>Runs the directories' main-thread work (as the game's frame loop does) until the value shows up.</summary>
    private static async Task<T> UntilAsync<T>(Func<T?> probe, params PublicRoomDirectory[] directories)
    {
        // 400 passes of 25 ms give about 10 s, plus the time spent pumping.
        for (int i = 0; i < 400; i++)
        {
            foreach (PublicRoomDirectory directory in directories)
            {
                directory.Pump();
                // A listing is requested on pass 0 and then every tenth pass, about every 250 ms.
                if (i % 10 == 0) directory.RequestListing();
            }
            // A value counts as reached when it is non-null and not boolean false. A bool probe
            // therefore waits for true, and a reference probe returns the object it finds.
            if (probe() is { } value && !value.Equals(false)) return value;
            await Task.Delay(25);
        }
        throw new TimeoutException("The directory did not get there in time.");
    }

    [Fact]
    public async Task PublicRoom_TheGameCreatesAndJoinsItTheWorkerServesItThroughTheRelayAndTheResultSettles()
    {
        GaltarexReleaseIdentity release = StandIn.ThisBuild();
        (PublicWorkerClient worker, _) = await WorkerAsync(release: release);
        // A deconstructed variable can't be declared with using, so disposal goes through this
        // second variable.
        using var owned = worker;
        using AccountService ada = await SignedInAsync("Ada"), bo = await SignedInAsync("Bo");
        using var master = new PublicRoomDirectory(ada);
        using var fighter = new PublicRoomDirectory(bo);
        master.Connect();
        fighter.Connect();
        // Both directories must have verified identity before they create, list or admit.
        await UntilAsync(() => master.IdentityVerified && fighter.IdentityVerified, master, fighter);

        // The bool only says whether the request was sent; the room itself arrives later through
        // CreatedRoom.
        bool asked = master.CreateRoom(new RoomCreateSpec { RoomName = "Yard", ScenarioName = "proving-ground", Pot = 50, EntryFee = 10 });
        RoomDescriptor created = await UntilAsync(() => master.CreatedRoom, master);
        var dispatcher = new MainThreadDispatcher();
        var players = new List<PeerConnection>();
        // The worker's sockets are held to the end: a collected socket would close its relay seat.
        var relayed = new List<(GaltarexVerifiedSeat Seat, byte[] FirstBytes, ClientWebSocket Socket)>();
        // Connects the player side with its ticket and sends a hello. A heartbeat then yields
        // exactly one pending connection for the worker to open. The first bytes the worker
        // receives are recorded and later compared with the encoded hello, which shows the relay
        // forwards player bytes to the worker.
        async Task<GaltarexWorkerWork> RelayAsync(GaltarexAdmissionTicket ticket)
        {
            PeerConnection player = await PeerConnection.ConnectRelayAsync(ticket.RelayUri, ticket.Ticket, dispatcher, TimeSpan.FromSeconds(10));
            players.Add(player);
            player.Start();
            player.Send(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }));
            GaltarexWorkerWork work = (await worker.HeartbeatAsync(Beat(release: release), default)).Value!;
            (ClientWebSocket socket, GaltarexVerifiedSeat seat) = await worker.ConnectAsync(Assert.Single(work.Connections), default);
            relayed.Add((seat, await ReceiveAsync(socket), socket));
            return work;
        }
        // As the game does, the creator asks for its master ticket and goes on the relay at once, while the room still spawns;
        // the worker's next heartbeat opens the room and takes the connection.
        var admitted = await master.AdmitAsync(created, "master", true, default);
        Assert.True(admitted.IsSuccess, admitted.Error?.Message);
        // The heartbeat after the master's join must also carry exactly one room assignment,
        // asserted below to be in Lobby.
        GaltarexWorkerAssignment assignment = Assert.Single((await RelayAsync(admitted.Value!)).Rooms);
        RoomDescriptor listed = await UntilAsync(() => fighter.Rooms.FirstOrDefault(room => room.State == "lobby"), fighter);
        // A first try that does not accept the forfeiture is refused; the retry that does is admitted.
        var declined = await fighter.AdmitAsync(listed, "challenger", false, default);
        // The master's and the accepted challenger's admissions are kept together so that one
        // assertion checks both.
        var admissions = new[] { admitted, await fighter.AdmitAsync(listed, "challenger", true, default) };
        await RelayAsync(admissions[1].Value!);
        var started = await ada.Matches.StartAsync(Guid.Parse(created.RoomId), Guid.NewGuid());
        // The next heartbeat shows the running room with reserved amounts 50 (the owner's pot) and
        // 10 (the challenger's entry fee).
        GaltarexWorkerAssignment running = Assert.Single((await worker.HeartbeatAsync(Beat(release: release), default)).Value!.Rooms);
        GaltarexVerifiedSeat fighterSeat = relayed[1].Seat;
        // The award goes to the challenger's verified seat, keyed by the SeatId and UserId that
        // the worker got when it connected.
        var settled = await worker.ResultAsync(new GaltarexSettlementRequest(Guid.NewGuid(), assignment.Room.Id, 0, "dev", "victory",
            assignment.Room.ScenarioHash, release, new string('e', 64), 1200, 60,
            [new GaltarexAward(fighterSeat.SeatId, fighterSeat.UserId, fighterSeat.UserId, 45)], 15, 0, 0), default);
        bo.SignOut();
        // Signing out must propagate to the directory, which then drops its verified identity.
        await UntilAsync(() => !fighter.IdentityVerified, fighter);
        // Players and relay sockets are closed only after the last worker call, so no seat closes
        // early.
        players.ForEach(player => player.Dispose());
        relayed.ForEach(value => value.Socket.Dispose());

        Assert.True(asked);
        Assert.Equal(("Yard", 50, 10, "spawning"), (created.RoomName, created.Pot, created.EntryFee, created.State));
        Assert.Equal(GaltarexRoomState.Lobby, assignment.Room.State);
        Assert.Equal("terms_changed", declined.Error?.Code);
        Assert.All(admissions, admission => Assert.True(admission.IsSuccess, admission.Error?.Message));
        Assert.Equal([("master", "Ada"), ("challenger", "Bo")], relayed.Select(value => (value.Seat.Role, value.Seat.DisplayName)));
        Assert.All(relayed, value => Assert.Equal(WireProtocol.EncodeClientHello(new ClientHello { WireVersion = 2 }), value.FirstBytes));
        Assert.Equal(GaltarexRoomState.Running, started.Value!.State);
        Assert.Equal([50, 10], running.Participants.Select(participant => participant.ReservedAmount));
        Assert.Equal(GaltarexRoomState.Settled, settled.Value!.State);
        // After settlement the owner has no rooms left.
        Assert.Empty((await ada.Matches.RoomsAsync()).Value!);
    }

    [Fact]
    public async Task PublicRoom_AnUnpaidStakeOrAnotherReleaseIsRefused()
    {
        // This separate platform gets no starting balance, so wallets are unpaid and any stake is
        // refused.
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
        // The with expression copies Release and changes only SimulationToken, which is enough for
        // the platform to reject it.
        var foreign = await owner.CreateAsync(Request(0, Release with { SimulationToken = Guid.NewGuid().ToString("N") }));
        // With no stake and the registered release, the room is created and starts in Spawning.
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
        // Stake and fee are zero, so admission doesn't depend on payment.
        GaltarexRoom room = await CreateAsync(owner, ownerId, stake: 0, fee: 0);
        await worker.HeartbeatAsync(Beat(bridgeReady: true), default);

        // The worker's side of a cross-play seat, as PublicBattlefieldWorker opens it.
        async Task<(PeerHandshakeAck? Ack, Exception? Error)> AdmitAsync(string secret)
        {
            // The master ticket is asked for with ClientKind "aldeto", the kind of ticket a
            // cross-play seat uses.
            var ticket = (await owner.TicketAsync(room.Id, new GaltarexTicketRequest("master", Release) { ClientKind = "aldeto" })).Value!;
            using PeerConnection player = await PeerConnection.ConnectRelayAsync(ticket.RelayUri, ticket.Ticket, new MainThreadDispatcher(), TimeSpan.FromSeconds(10));
            GaltarexRelayOffer offer = Assert.Single((await worker.HeartbeatAsync(Beat(bridgeReady: true), default)).Value!.Connections);
            (ClientWebSocket socket, GaltarexVerifiedSeat seat) = await worker.ConnectAsync(offer, default);
            // The secret under test signs the handshake; HandshakeExtra carries the seat's bridge
            // grant, serialized with web (camelCase) defaults, and the stream factory wraps the
            // worker's relay socket.
            await using var peer = new AldetoPeerConnection(new AldetoBridgeOptions
            {
                Host = "relay", Kid = "worker-1", Secret = secret, InstanceType = "galtarex", ContentHash = Release.ContentHash,
                Capabilities = [GaltarexBridgeProtocol.Capability],
                HandshakeExtra = new Dictionary<string, JsonElement> { ["galtarex"] = JsonSerializer.SerializeToElement(seat.BridgeGrant, new JsonSerializerOptions(JsonSerializerDefaults.Web)) },
            }, null, _ => Task.FromResult<Stream>(new GaltarexBinaryWebSocketStream(socket)));
            // Record.ExceptionAsync captures a failure instead of throwing, so both outcomes can
            // be checked after the calls.
            Exception? error = await Record.ExceptionAsync(() => peer.ConnectAsync());
            return (peer.HandshakeAck, error);
        }

        var admitted = await AdmitAsync(peerSecret);
        // Any secret other than the registered peer secret must fail the same handshake.
        var forged = await AdmitAsync(new string('0', 64));

        Assert.Null(admitted.Error);
        Assert.Equal([GaltarexBridgeProtocol.Capability], admitted.Ack!.Capabilities);
        // The forged attempt must be refused with AuthFailed, not with some other error.
        Assert.Equal(PeerHandshakeRejectReason.AuthFailed, Assert.IsType<AldetoPeerHandshakeException>(forged.Error).Reason);
    }
}
