/*
 * Runs matches over loopback with a MatchServer in this process, the game client's window as one
 * player and extra RemoteMatchDirector instances pumped by the test each frame. Served wraps the
 * server: it captures console output, parses serve options with port 0 placed first, loads the
 * named scenario, starts the server and runs it on a task until it is disposed. Each test sends
 * input from the per-frame callback, latches directors and frame numbers into locals and closes
 * the window ten frames after a result. It then asserts on the server's JOIN, START, LEAVE, DEPART
 * and OUTCOME lines and on what the directors received.
 */
using BrileTec.Simulation.Combat;
using Galtarex.Contracts;
using Galtarex.Host.Serve;
using Galtarex.Tests.ClientJobs;
using Client = global::Galtarex.Game;

namespace Galtarex.Tests.Network;

/// <summary>
/// Matches over loopback: the host's MatchServer in this process, the client's Program in its window (under
/// <c>xvfb-run -a</c>), and further clients through the client's own RemoteMatchDirector.
/// </summary>
[Collection("GameClient")]
public sealed class NetworkMatchTests
{
    /// <summary>A served match on a free port, run as `Galtarex.Host --serve` runs it, its console lines kept.</summary>
    internal sealed class Served : IDisposable
    {
        private readonly StringWriter _output = new();
        /// <summary>
        /// Captured at field initialization, before the constructor swaps the console writer, so
        /// Dispose can restore it.
        /// </summary>
        private readonly TextWriter _oldOut = Console.Out;
        private readonly CancellationTokenSource _stop = new();

        public Served(params string[] args)
        {
            Console.SetOut(_output);
            // Port 0 always comes first and BoundPort is read back after Start; any parse error
            // fails the test at once.
            var options = ServeOptions.Parse(["--port", "0", .. args], 0, new GaltarexConfig());
            Assert.Null(options.Error);
            Server = new MatchServer(options, ScenarioLoader.LoadByName(options.ScenarioName));
            Server.Start();
            // RunAsync runs on the thread pool until _stop is cancelled; tests read its exit code
            // through Run.
            Run = Task.Run(() => Server.RunAsync(_stop.Token));
        }

        public MatchServer Server { get; }
        public Task<int> Run { get; }
        public int Port => Server.BoundPort;
        public string Output => _output.ToString();

        public void Dispose()
        {
            _stop.Cancel();
            // Waits up to ten seconds for the run to end and swallows its exception, so disposal
            // still frees the server and restores the console.
            try { Run.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
            Server.Dispose();
            Console.SetOut(_oldOut);
        }
    }

    /// <summary>A second client's director outside the window's room: it is pumped by the test each frame.</summary>
    private static Client.RemoteMatchDirector Remote(int port, string role, string name) =>
        new("127.0.0.1", port, role, name);

    [Fact]
    public void A_challenger_joins_a_served_match_moves_and_strikes_a_master_takes_the_seat_and_both_see_the_outcome()
    {
        using var served = new Served("--scenario", "proving-ground", "--seats", "open,bot", "--wait-challengers", "1");
        Client.RemoteMatchDirector? ann = null, master = null;
        float? startX = null, movedX = null;
        bool attacked = false;
        int finishedAt = 0;
        var exit = GameClient.Run(["--join", $"127.0.0.1:{served.Port}", "--role", "challenger", "--name", "Ann", "--smoke", "120"], (frame, game) =>
        {
            ann ??= ((Client.MatchRooms)game.RoomData).Remote;
            if (frame == 5) GameClient.Point(game, 640, 360);
            // The master comes in once Ann holds her seat, so the match starts with her in it.
            if (master is null && ann is { IsJoined: true }) master = Remote(served.Port, "master", "Mo");
            master?.Loop();
            // Input is sent only while Ann's own player, found by her seat id in the latest
            // snapshot, is alive and the match is fighting.
            if (ann?.Snapshot?.Players.FirstOrDefault(p => p.PlayerId == ann.SeatId) is { IsAlive: true } me
                && ann.MatchPhase == MatchPhase.Fighting)
            {
                // Hold D to walk right, then click the arena to strike.
                if (startX is null) { startX = me.X; GameClient.Key('d', true); }
                else if (movedX is null && me.X > startX + 1f) { movedX = me.X; GameClient.Key('d', false); }
                else if (movedX is not null && !attacked && frame % 10 == 0)
                {
                    GameClient.Point(game, 900, 360);
                    GameClient.Button(1, true);
                    GameClient.Button(1, false);
                }
                attacked |= me.CurrentAttackPhase != AttackPhase.Idle;
            }
            // The finish frame waits for both results, and the window closes ten frames later so
            // the last frames are still pumped.
            if (ann?.Result is not null && master?.Result is not null && finishedAt == 0) finishedAt = frame;
            if (finishedAt > 0 && frame == finishedAt + 10) game.Close();
        });
        // The master lives outside the window, so it is shut down here once the run returns.
        master?.Shutdown();

        Assert.Equal(0, exit);
        Assert.Contains("JOIN challenger 'Ann' seat=1", served.Output);
        Assert.Contains("JOIN master 'Mo' seat=0", served.Output);
        Assert.Contains("START tick=", served.Output);
        Assert.True(ann!.SnapshotsReceived > 0);
        Assert.NotNull(movedX);
        Assert.True(attacked, "the click did not strike");
        Assert.True(master!.IsMasterSeat);
        Assert.Equal(0, master.SeatId);
        Assert.Matches(@"OUTCOME (Victory|Defeat) waves=", served.Output);
        // Both clients must report, as text, the same outcome the server ended with.
        Assert.Equal(served.Server.Outcome.ToString(), ann.Result!.Outcome);
        Assert.Equal(served.Server.Outcome.ToString(), master.Result!.Outcome);
    }

    [Fact]
    public void A_manual_start_room_waits_for_the_masters_space_a_leaving_challenger_departs_and_exit_after_ticks_ends_it()
    {
        // --exit-after-ticks 1000 lets the server end by itself, which is why Run completes with 0
        // below.
        using var served = new Served("--manual-start", "--seats", "open,bot", "--exit-after-ticks", "1000");
        Client.RemoteMatchDirector? master = null, ann = null;
        bool waitedForSpace = false, left = false;
        int spaceAt = 0, startedAt = 0, finishedAt = 0;
        var exit = GameClient.Run(["--join", $"127.0.0.1:{served.Port}", "--role", "master", "--name", "Mo", "--smoke", "60"], (frame, game) =>
        {
            master ??= ((Client.MatchRooms)game.RoomData).Remote;
            if (frame == 5) GameClient.Point(game, 640, 360);
            ann ??= Remote(served.Port, "challenger", "Ann");
            if (!left) ann.Loop();
            // Past frame 60 both players have sat in the lobby a while; if the server had already
            // started on its own, waitedForSpace is false and the test fails.
            if (spaceAt == 0 && master is { InLobby: true } && ann.IsJoined && frame > 60)
            {
                // Seated for a second and nobody starts it: the room waits for the master.
                waitedForSpace = !served.Server.MatchStarted;
                spaceAt = frame;
                // Space is held for three frames and then released, rather than tapped.
                GameClient.Key(' ', true);
            }
            if (spaceAt > 0 && frame == spaceAt + 3) GameClient.Key(' ', false);
            if (startedAt == 0 && served.Server.MatchStarted) startedAt = frame;
            // Ann leaves the running match.
            if (startedAt > 0 && frame == startedAt + 60) { ann.Shutdown(); left = true; }
            if (master?.Result is not null && finishedAt == 0) finishedAt = frame;
            if (finishedAt > 0 && frame == finishedAt + 10) game.Close();
        });

        Assert.Equal(0, exit);
        Assert.True(waitedForSpace, "the manual-start room started without the master");
        Assert.Contains("SERVE lobby: manual start", served.Output);
        Assert.Contains("START tick=", served.Output);
        Assert.Contains("LEAVE challenger 'Ann' seat=1", served.Output);
        Assert.Contains("DEPART seat=1 'Ann'", served.Output);
        // The run ends on its own through the tick limit; SpinUntil waits up to ten seconds for
        // that.
        Assert.True(SpinWait.SpinUntil(() => served.Run.IsCompleted, TimeSpan.FromSeconds(10)));
        Assert.Equal(0, served.Run.Result);
        Assert.Contains("OUTCOME ", served.Output);
        Assert.Equal(served.Server.Outcome.ToString(), master!.Result!.Outcome);
    }

    [Fact]
    public void A_bots_only_match_starts_alone_refuses_a_joiner_and_stops_at_exit_after_ticks()
    {
        // Two bot seats with --bots-only start the match with no humans, and the server stops
        // after 300 ticks.
        using var served = new Served("--bots-only", "--seats", "bot,bot", "--exit-after-ticks", "300");
        Client.RemoteMatchDirector? late = null;
        var exit = GameClient.Run(["--join", $"127.0.0.1:{served.Port}", "--role", "challenger", "--name", "Ann", "--smoke", "30"], (frame, game) =>
        {
            late ??= ((Client.MatchRooms)game.RoomData).Remote;
            // The window closes only once the join has been refused and the server has finished,
            // so both can be asserted below.
            if (late?.Failure is not null && served.Run.IsCompleted) game.Close();
        });

        Assert.Equal(0, exit);
        Assert.Contains("START tick=", served.Output);
        Assert.Contains("humans=0", served.Output);
        Assert.Equal(Galtarex.Net.ConnectionPhase.Failed, late!.Phase);
        Assert.Contains("The match has already started.", late.Failure);
        Assert.Equal(0, served.Run.Result);
        Assert.Contains("OUTCOME ", served.Output);
    }
}
