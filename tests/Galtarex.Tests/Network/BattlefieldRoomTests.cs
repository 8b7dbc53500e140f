/*
 * Drives a real battlefield server and the game client in one process to check the room directory
 * end to end. The first test starts a BattlefieldServer on a port the OS picks, runs the client
 * against it and steers the client frame by frame from the GameClient.Run callback. Meanwhile a
 * separate RoomDirectoryClient polls the listing, and flags set inside the callback are asserted
 * after the window closes. The second test lets the client host its own LAN directory and seats a
 * second RemoteMatchDirector in the owned room by its listed port. The third checks only that a
 * server bound to the IPv6 wildcard accepts an IPv4 loopback connection. The first two tests save
 * the config text, and the first also the guest file, then restore or delete them in finally.
 */
using Galtarex.Contracts;
using Galtarex.Host.Battlefield;
using Galtarex.Net;
using Galtarex.Tests.ClientJobs;
using Client = global::Galtarex.Game;

namespace Galtarex.Tests.Network;

/// <summary>
/// The room directory: the host's BattlefieldServer in this process starting real `Galtarex.Host --serve` rooms
/// (the host beside the test binaries), browsed and joined by the client's Program in its window.
/// </summary>
[Collection("GameClient")]
public sealed class BattlefieldRoomTests
{
    /// <summary>
    /// The path beside the test binaries; tests that run the client save its text first and put it
    /// back afterwards, so a run leaves it as it found it.
    /// </summary>
    private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "galtarex.config.json");

    [Fact]
    public void The_browser_renames_the_guest_lists_rooms_creates_one_that_announces_itself_joins_it_and_the_room_closes_after_its_last_player_leaves()
    {
        // A null here marks that no file existed, so finally deletes whatever the run created
        // instead of writing old text back.
        var kept = File.Exists(Config) ? File.ReadAllText(Config) : null;
        // The rename is kept in the guest file; the guest's own name comes back afterwards.
        var guest = Path.Combine(new GaltarexConfig().Accounts.ResolveDirectory(), Galtarex.Accounts.GuestProfileStore.FileName);
        var keptGuest = File.Exists(guest) ? File.ReadAllText(guest) : null;
        // Console output is process-wide: the server's ROOM lines land in this writer until
        // finally restores the old one, and the assertions read them from it.
        var output = new StringWriter();
        var oldOut = Console.Out;
        Console.SetOut(output);
        // Port 0 makes the OS pick a free port, read back as BoundPort; the room linger keeps a
        // finished room in the listing for a while, which the lingering check depends on.
        var options = BattlefieldOptions.Parse(["--port", "0", "--room-linger", "2"], 0, new GaltarexConfig());
        // Rooms are spawned as child processes of the host executable copied next to the test
        // binaries, whose file name differs by OS.
        var battlefield = new BattlefieldServer(options,
            new RoomProcessGateway(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Galtarex.Host.exe" : "Galtarex.Host")));
        using var stop = new CancellationTokenSource();
        try
        {
            // Start binds before RunAsync goes to the thread pool, so BoundPort is valid for the
            // watcher and client below; the task's exit code is checked after stop is cancelled.
            battlefield.Start();
            var run = Task.Run(() => battlefield.RunAsync(stop.Token));
            // A second browser, the client's own directory class, watches the listing.
            using var watcher = new RoomDirectoryClient("127.0.0.1", battlefield.BoundPort);
            watcher.Connect();
            Client.RemoteMatchDirector? joined = null;
            RoomDescriptor? listedLobby = null, lingering = null;
            bool listedEmpty = false, leaving = false, closed = false;
            int joinedAt = 0, listedAt = 0, renameStep = 0;
            // renameStep indexes this array, so one key is tapped per 20-frame step, in this
            // order.
            uint[] rename = [0xffbf, 'z', 'e', 'd', GameClient.Return];
            string? slip = null;
            var exit = GameClient.Run(["--directory", $"127.0.0.1:{battlefield.BoundPort}", "--smoke", "90"], (frame, game) =>
            {
                var rooms = (Client.MatchRooms)game.RoomData;
                watcher.Pump();
                // Asking only on every tenth frame once verified keeps the listing fresh without a
                // request per frame; replies arrive through Pump.
                if (watcher.Phase == ConnectionPhase.DirectoryVerified && frame % 10 == 0) watcher.RequestListing();
                // The block runs once per new listing rather than once per frame, because it
                // compares against the last version seen.
                if (watcher.ListingVersion != listedAt)
                {
                    listedAt = watcher.ListingVersion;
                    // Only a listing seen before the client joined counts as the empty
                    // battlefield; the or-assignment keeps the flag true once set.
                    listedEmpty |= joined is null && watcher.Rooms.Count == 0;
                    // The first lobby room with one human seated is latched and never replaced by
                    // later listings.
                    listedLobby ??= watcher.Rooms.FirstOrDefault(room => room.State == "lobby" && room.HumansSeated == 1);
                    // After the player left: the finished room lingers in the listing, then closes.
                    if (leaving) lingering ??= watcher.Rooms.FirstOrDefault(room => room.State == "finished");
                    // Closing needs an empty listing after the finished room was seen, so the
                    // empty listing from before the join can't end the run early.
                    if (lingering is not null && watcher.Rooms.Count == 0) { closed = true; game.Close(); }
                }
                if (frame == 5) GameClient.Point(game, 640, 360);
                // F2 renames the guest (zed is typed after the name, Enter keeps it) and the identity slip is drawn
                // again to read its text; then C opens the create form and Enter sends it.
                if (rooms.BattlefieldDirector is { } browser && frame % 20 == 0)
                {
                    // The else chain opens the create form only after the slip has been read, so
                    // the asserted slip shows the renamed guest and not a later screen.
                    if (renameStep < rename.Length) Tap(rename[renameStep++]);
                    else if (slip is null) slip = IdentitySlip(browser);
                    else if (browser.Mode == Client.BattlefieldMode.Create) Tap(GameClient.Return);
                    else if (browser.Mode == Client.BattlefieldMode.Browse && joined is null) Tap('c');
                }
                if (rooms.Remote is { } remote)
                {
                    joined ??= remote;
                    // joinedAt is the first frame with a snapshot, proof the client is really in
                    // the room before it is made to leave.
                    if (joinedAt == 0 && remote.SnapshotsReceived > 0) joinedAt = frame;
                    // The only player leaves the room (Backspace) once the listing showed them in it.
                    if (joinedAt > 0 && listedLobby is not null && !leaving) { leaving = true; Tap(0xff08); }
                }
            });

            Assert.Equal(0, exit);
            // The slip's strong text ends with the typed suffix and the identity kind, so the
            // rename reached what the player sees.
            Assert.EndsWith("zed · guest", slip);
            Assert.True(listedEmpty, "the empty battlefield was not listed first");
            Assert.NotNull(joined);
            Assert.Equal("challenger", joined!.SeatRole);
            Assert.NotNull(listedLobby);
            // The listed lobby's room name equals the scenario the client joined, tying the
            // listing to the same room.
            Assert.Equal(joined.ScenarioName, listedLobby!.RoomName);
            var lines = output.ToString();
            // These lines trace the room's life in order: spawned, listening in the lobby,
            // finished after the leave, then dropped as finished once the linger passed.
            Assert.Contains("ROOM room-1 spawning", lines);
            Assert.Contains("ROOM room-1 lobby port=", lines);
            Assert.Contains("ROOM room-1 finished", lines);
            Assert.NotNull(lingering);
            Assert.True(closed, "the room did not close after its last player left");
            Assert.Contains("ROOM room-1 dropped (finished)", lines);
            // Cancelling stop ends RunAsync, whose exit code must be 0.
            stop.Cancel();
            Assert.Equal(0, run.GetAwaiter().GetResult());
        }
        finally
        {
            // Also runs when an assertion failed; a second Cancel does nothing, then the server is
            // disposed and the console restored before the files are reset.
            stop.Cancel();
            battlefield.Dispose();
            Console.SetOut(oldOut);
            if (kept is null) File.Delete(Config);
            else File.WriteAllText(Config, kept);
            // The guest file path comes from a fresh config's accounts directory, so the rename
            // made by the run is undone, or the file is removed if none existed.
            if (keptGuest is null) File.Delete(guest);
            else File.WriteAllText(guest, keptGuest);
        }

        // Press and release in one call, so each tap is a single key stroke for the client.
        static void Tap(uint key) { GameClient.Key(key, true); GameClient.Key(key, false); }
        // Reaches the director's non-public Screen property by reflection, makes it draw the
        // identity at a width of 1280 and returns its _strong label's text; renaming any of these
        // members breaks the test only at run time.
        static string IdentitySlip(Client.BattlefieldDirector browser)
        {
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var screen = typeof(Client.BattlefieldDirector).GetProperty("Screen", Private)!.GetValue(browser)!;
            screen.GetType().GetMethod("DrawIdentity", Private)!.Invoke(screen, [1280f]);
            return ((TalvoVia.TextLabel)screen.GetType().GetField("_strong", Private)!.GetValue(screen)!).Value;
        }
    }

    [Fact]
    public void Host_coop_runs_a_lan_directory_its_owned_room_takes_a_friend_by_address_and_the_owner_starts_it()
    {
        var kept = File.Exists(Config) ? File.ReadAllText(Config) : null;
        // Binding port 0 and stopping at once yields a port that was free a moment ago, for the
        // client's own directory to listen on.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Client.MatchRooms? rooms = null;
        Client.RemoteMatchDirector? owner = null, friend = null;
        RoomDirectoryClient? watcher = null;
        RoomDescriptor? running = null;
        bool started = false;
        try
        {
            // --host-coop makes the client run its own directory at the given address; rooms is
            // kept outside the callback so finally can stop the local host.
            var exit = GameClient.Run(["--host-coop", "--directory", $"127.0.0.1:{port}", "--smoke", "90"], (frame, game) =>
            {
                rooms = (Client.MatchRooms)game.RoomData;
                if (frame == 5) GameClient.Point(game, 640, 360);
                // Once the client's own directory is up, a friend's browser watches it by address.
                if (watcher is null && rooms.BattlefieldDirector is { HostingHint: not null })
                {
                    watcher = new RoomDirectoryClient("127.0.0.1", port);
                    watcher.Connect();
                }
                watcher?.Pump();
                if (watcher?.Phase == ConnectionPhase.DirectoryVerified && frame % 10 == 0) watcher.RequestListing();
                // The host creates a room (C, Enter) and joins it as its owner.
                if (rooms.BattlefieldDirector is { HostingHint: not null } browser && frame % 20 == 0)
                {
                    if (browser.Mode == Client.BattlefieldMode.Create) Tap(GameClient.Return);
                    else if (browser.Mode == Client.BattlefieldMode.Browse) Tap('c');
                }
                // The first remote director in the window's rooms is the owner that created the
                // room.
                owner ??= rooms.Remote;
                // The friend joins the listed room by its address, as the master.
                if (friend is null && owner is { IsJoined: true } && watcher?.Rooms.FirstOrDefault(room => room.Port > 0) is { } listed)
                    friend = new Client.RemoteMatchDirector("127.0.0.1", listed.Port, "master", "Bo");
                // The friend's director is outside the window's rooms, so the test pumps its Loop
                // each frame.
                friend?.Loop();
                // Space: the owner starts the room.
                if (!started && owner is { InLobby: true } && friend is { IsJoined: true } && frame % 20 == 0) Tap(' ');
                running ??= watcher?.Rooms.FirstOrDefault(room => room.State == "running");
                // More than five snapshots at the friend shows the running match reaches the
                // second client before the window closes.
                if (running is not null && friend!.SnapshotsReceived > 5) { started = true; game.Close(); }
            });

            Assert.Equal(0, exit);
            Assert.NotNull(owner);
            Assert.Equal("challenger", owner!.SeatRole);
            Assert.True(owner.CanStartMatch, "the creator does not own the room");
            Assert.True(friend!.IsMasterSeat);
            Assert.False(friend.CanStartMatch);
            Assert.NotNull(running);
            // HumansSeated is 1 while MasterSeated is true, so the listing counts the one
            // challenger and reports the master seat separately.
            Assert.Equal(1, running!.HumansSeated);
            Assert.True(running.MasterSeated);
        }
        finally
        {
            // Friend, watcher and local host are torn down with ?. because the run can fail before
            // any of them exists.
            friend?.Shutdown();
            watcher?.Dispose();
            rooms?.LocalHost.Stop();
            if (kept is null) File.Delete(Config);
            else File.WriteAllText(Config, kept);
        }

        static void Tap(uint key) { GameClient.Key(key, true); GameClient.Key(key, false); }
    }

    [Fact]
    public void A_battlefield_bound_to_the_IPv6_wildcard_also_takes_an_IPv4_loopback_connection()
    {
        // A room child announces back to 127.0.0.1 when the battlefield binds "::".
        var options = BattlefieldOptions.Parse(["--bind", "::", "--port", "0"], 0, new GaltarexConfig());
        // Only Start is called, so the test exercises the listening socket alone; using disposes
        // the server at the end.
        using var battlefield = new BattlefieldServer(options,
            new RoomProcessGateway(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Galtarex.Host.exe" : "Galtarex.Host")));
        battlefield.Start();
        using var tcp = new System.Net.Sockets.TcpClient();
        // Connecting with the IPv4 loopback address to a socket bound to "::" succeeds only if the
        // listener also accepts IPv4.
        tcp.Connect(System.Net.IPAddress.Loopback, battlefield.BoundPort);
        Assert.True(tcp.Connected);
    }
}
