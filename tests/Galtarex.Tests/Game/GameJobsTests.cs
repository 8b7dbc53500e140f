/*
 * Drives the real client the way a user would. Each test starts Program.Main through
 * GameClient.Run with command-line flags. A callback runs after every frame on the game thread: it
 * reads MatchRooms or RigLabRooms state, sends keys, buttons and pointer moves through X, and
 * records what it sees for asserts made after Main returns. Frame numbers act as a schedule: the
 * pointer goes into the window at frame 5, a key is held for 3 frames, and the run ends by Close,
 * ExitAfter or the smoke limit. The client's static game and its config file are shared, which is
 * why the class joins the non-parallel "GameClient" collection. A few tests call client types
 * directly without a window.
 */
using System.Text.Json.Nodes;
using BrileTec.Simulation.Combat;
using Galtarex.Contracts;
using Client = global::Galtarex.Game;

namespace Galtarex.Tests.ClientJobs;

/// <summary>The client's jobs, each run as a user runs it: its Program, its window, keys and clicks through X.</summary>
[Collection("GameClient")]
public sealed class GameJobsTests
{
    /// <summary>
    /// This is the config file beside the test binaries that the client itself reads. The settings
    /// test overwrites it and puts it back afterwards.
    /// </summary>
    private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "galtarex.config.json");

    [Fact]
    public void Command_line_answers_help_and_version_and_refuses_a_bad_flag_with_exit_2()
    {
        // Console captures what Main writes to standard output and standard error for each
        // argument list.
        var (help, helpOut, _) = Console(["--help"]);
        var (version, versionOut, _) = Console(["--version"]);
        var (bad, _, badErr) = Console(["--warp-speed"]);

        Assert.Equal(0, help);
        Assert.StartsWith("Usage: Galtarex.Game", helpOut);
        Assert.Equal(0, version);
        Assert.Equal(Client.GameOptions.VersionLine, versionOut.Trim());
        // An unknown flag exits with 2 and prints both the complaint and the usage text on
        // standard error.
        Assert.Equal(2, bad);
        Assert.Contains("unknown option '--warp-speed'", badErr);
        Assert.Contains("Usage: Galtarex.Game", badErr);
    }

    [Fact]
    public void Home_screen_opens_and_a_settings_change_is_saved_and_read_at_the_next_start()
    {
        // The current config is kept and then deleted, so the run starts from defaults. The
        // finally block restores it, or deletes the file written by the run if there was none
        // before.
        var kept = File.Exists(Config) ? File.ReadAllText(Config) : null;
        File.Delete(Config);
        try
        {
            Client.MatchRooms? rooms = null;
            var modes = new List<Client.BattlefieldMode>();
            // S opens Settings, Down twice reaches Language, Right picks English, Esc goes home, Q quits.
            var keys = new Dictionary<int, uint> { [20] = 's', [40] = GameClient.Down, [55] = GameClient.Down, [70] = GameClient.Right, [90] = GameClient.Escape, [110] = 'q' };
            var exit = GameClient.Run(["--smoke", "30"], (frame, game) =>
            {
                // The room data is captured once, on the first frame.
                rooms ??= (Client.MatchRooms)game.RoomData;
                // Putting the pointer inside the window at frame 5 gives it focus before the first
                // key at frame 20.
                if (frame == 5) GameClient.Point(game, 640, 360);
                if (keys.TryGetValue(frame, out var key)) GameClient.Key(key, true);
                // Each key is released 3 frames after the frame that pressed it.
                if (keys.ContainsKey(frame - 3)) GameClient.Key(keys[frame - 3], false);
                // A mode is appended only when it differs from the last one recorded, so the list
                // reads as the sequence of screens visited.
                if (rooms.BattlefieldDirector is { } home && (modes.Count == 0 || modes[^1] != home.Mode)) modes.Add(home.Mode);
            });

            Assert.Equal(0, exit);
            Assert.Equal([Client.BattlefieldMode.Browse, Client.BattlefieldMode.Settings, Client.BattlefieldMode.Browse], modes);
            // The language choice is saved under client.language in the config.
            Assert.Equal("en", JsonNode.Parse(File.ReadAllText(Config))!["client"]!["language"]!.GetValue<string>());

            // The next start reads the choice back.
            Assert.Equal(0, GameClient.Run(["--smoke", "1", "--language", "auto"]));
            Assert.Null(Client.Loc.SelectedTag);
            Assert.Equal(0, GameClient.Run(["--smoke", "1"]));
            Assert.Equal("en", Client.Loc.SelectedTag);
        }
        finally
        {
            if (kept is null) File.Delete(Config);
            else File.WriteAllText(Config, kept);
        }
    }

    [Fact]
    public void A_sign_in_code_with_an_h_is_typed_whole()
    {
        string? typed = null;
        // Tab five times reaches Sign in, Space opens its code field, then q h d h are typed: one key every 10 frames.
        uint[] keys = [0xff09, 0xff09, 0xff09, 0xff09, 0xff09, ' ', 'q', 'h', 'd', 'h'];
        var exit = GameClient.Run(["--smoke", "30"], (frame, game) =>
        {
            if (frame == 5) GameClient.Point(game, 640, 360);
            // step = frame / 10 − 2, so frame 20 gives step 0 and frame 110 gives step 9, the last
            // key. Each key is pressed on a frame ending in 0 and released 3 frames later.
            var step = frame / 10 - 2;
            if (step >= 0 && step < keys.Length && frame % 10 is 0 or 3) GameClient.Key(keys[step], frame % 10 == 0);
            // By frame 130 the last key was released at 113. The code field's buffer is read and
            // the window closed.
            if (frame == 130) { typed = ((Client.MatchRooms)game.RoomData).BattlefieldDirector?.TextBuffer; game.Close(); }
        });

        Assert.Equal(0, exit);
        // All four characters arrive, the h's included.
        Assert.Equal("qhdh", typed);
    }

    [Fact]
    public void Solo_as_fighter_moves_attacks_casts_and_plays_to_the_result()
    {
        Client.MatchDirector? match = null;
        float? startX = null, movedX = null;
        bool attacked = false, cast = false;
        int finishedAt = 0, runningSince = 0;
        var exit = GameClient.Run(["--smoke", "240"], (frame, game) =>
        {
            var rooms = (Client.MatchRooms)game.RoomData;
            if (frame == 5) GameClient.Point(game, 640, 360);
            // P opens Solo (fighter by default), Enter plays it.
            if (frame == 20) GameClient.Key('p', true);
            if (frame == 23) GameClient.Key('p', false);
            if (frame == 40) GameClient.Key(GameClient.Return, true);
            if (frame == 43) GameClient.Key(GameClient.Return, false);
            // Until a match director exists, the callback only sends the menu keys above.
            if (rooms.Director is not { } director) return;
            match = director;
            // The local player is the snapshot entry whose PlayerId equals the director's SeatId.
            var me = director.Snapshot?.Players.FirstOrDefault(p => p.PlayerId == director.SeatId);
            // Every 20 frames, Return is tapped while waiting for start and R while waiting for
            // ready. runningSince holds the first frame seen in Running, and actions begin only
            // once 15 more frames have passed.
            if (frame % 20 == 0 && director.Practice.State == Client.LocalPracticeState.WaitingForStart) Tap(GameClient.Return);
            else if (frame % 20 == 0 && director.Practice.State == Client.LocalPracticeState.WaitingForReady) Tap('r');
            else if (director.Practice.State == Client.LocalPracticeState.Running && me is { IsAlive: true } player
                && (runningSince = runningSince == 0 ? frame : runningSince) < frame - 15)
            {
                // Once the start keys are let go: hold D to walk right, then click the arena to strike and press 1 to cast.
                if (startX is null) { startX = player.X; GameClient.Key('d', true); }
                else if (movedX is null && player.X > startX + 1f) { movedX = player.X; GameClient.Key('d', false); }
                else if (movedX is not null && !attacked && frame % 10 == 0)
                {
                    // The window point (900, 360) is clicked every 10 frames until the player's
                    // attack phase leaves Idle.
                    GameClient.Point(game, 900, 360);
                    GameClient.Button(1, true);
                    GameClient.Button(1, false);
                }
                else if (attacked && !cast && frame % 15 == 0) Tap('1');
                // Both flags are latched with |=, so a single frame with an attack or a cast by
                // the local seat is enough.
                attacked |= player.CurrentAttackPhase != AttackPhase.Idle;
                cast |= director.Snapshot!.SkillCastState.Casts.Any(c => c.CasterEntityId == director.SeatId);
            }
            // The first finished frame is remembered, and the window closes 30 frames later.
            if (director.IsFinished && finishedAt == 0) finishedAt = frame;
            if (finishedAt > 0 && frame == finishedAt + 30) game.Close();

            // Tap presses and releases within the same frame.
            static void Tap(uint key) { GameClient.Key(key, true); GameClient.Key(key, false); }
        });

        Assert.Equal(0, exit);
        Assert.NotNull(match);
        // A solo fighter run does not hold the master seat.
        Assert.False(match!.IsMasterSeat);
        Assert.NotNull(movedX);
        Assert.True(attacked, "the click did not strike");
        Assert.True(cast, "key 1 did not cast");
        Assert.True(match.IsFinished, "the match did not reach its result");
        Assert.NotEqual(MatchOutcome.InProgress, match.Outcome);
        Assert.NotNull(match.Result);
    }

    [Fact]
    public void Scenario_and_seed_start_a_local_match_directly_where_the_master_spawns_traps_and_possesses_to_the_result()
    {
        Client.MatchDirector? match = null;
        // step moves through spawn (0), trap (1), possess (2), start walking (3) and stop walking
        // (4). wait is the first frame on which the callback may act again.
        int step = 0, wait = 0, finishedAt = 0, budgetBefore = 0, trapsBefore = 0;
        bool spawned = false, trapped = false, possessed = false;
        int heldFrom = 0, possessedId = 0;
        float startX = 0f, walked = 0f;
        string? refusal = null;
        (string Title, string? Banner)? countdown = null;
        // When set, aim gives the arena point to click, or null while that point is unavailable.
        Func<(float X, float Z)?>? aim = null;
        // The pointer position in window pixels starts where frame 5 places it and is then moved
        // in steps.
        var pointer = new SFML.System.Vector2f(640, 360);
        var exit = GameClient.Run(["--scenario", "proving-ground", "--seed", "5", "--smoke", "240"], (frame, game) =>
        {
            var director = ((Client.MatchRooms)game.RoomData).Director!;
            match = director;
            // The title and banner are captured on the first countdown frame only.
            if (director.MatchPhase == MatchPhase.Countdown)
                countdown ??= (Client.HudText.PhaseTitle(director.MatchPhase, director.WaveIndex, director.WaveCount, director.IsBossWave), director.Banner);
            if (frame == 5) GameClient.Point(game, 640, 360);
            // Each flag is checked one step after its click, because a click increments step. A
            // spawn shows as LiveBudget dropping below its value from before the click.
            spawned |= step == 1 && director.LiveBudget < budgetBefore;
            trapped |= step == 2 && director.Traps.Count > trapsBefore;
            possessed |= step == 3 && director.PossessedEntityId != 0;
            // The director's last rejection is kept for the failure message if possessing does not
            // happen.
            if (step == 3 && !possessed) refusal ??= director.LastRejection;
            if (director.IsFinished && finishedAt == 0) finishedAt = frame;
            if (finishedAt > 0 && frame == finishedAt + 30) game.Close();
            // Actions happen only in the Fighting phase, with a snapshot, and once the wait frame
            // is reached.
            if (director.Snapshot is not { } snapshot || director.MatchPhase != MatchPhase.Fighting || frame < wait) return;
            if (aim is not null)
            {
                // The pointer is brought onto the goal by reading the cursor back through the game, then clicked.
                if (aim() is not { } goal) return;
                var (dx, dz) = (goal.X - director.Cursor.X, goal.Z - director.Cursor.Z);
                // The cursor must be within 0.5 m of the goal, since 0.25 is that distance
                // squared. Otherwise the pointer moves by the gap times pixels per metre, and 3
                // frames are waited before measuring again.
                if (dx * dx + dz * dz > 0.25f)
                {
                    // Pixels per metre comes from the window positions of arena points (1, 1) and
                    // (0, 0).
                    var perMetre = Pixel(game, 1f, 1f) - Pixel(game, 0f, 0f);
                    pointer += new SFML.System.Vector2f(dx * perMetre.X, dz * perMetre.Y);
                    GameClient.Point(game, (int)pointer.X, (int)pointer.Y);
                    wait = frame + 3;
                    return;
                }
                // The click lands, aim is cleared, and step advances. Thirty frames pass before
                // the next action so the result can show.
                GameClient.Button(1, true);
                GameClient.Button(1, false);
                aim = null;
                step++;
                wait = frame + 30;
                return;
            }
            // The arena centre is the reference for the spawn and trap points.
            var (x, z) = (director.Arena.CenterX, director.Arena.CenterZ);
            // mine is the first live agent with a nonzero TeamId. Case 2 waits while it is 0.
            var mine = snapshot.Agents.FirstOrDefault(a => a.TeamId != 0 && a.IsAlive).EntityId;
            switch (step)
            {
                // Step 0 aims 4 m off the centre on both axes, and step 1 aims 4 m off on the
                // opposite side.
                case 0: // Q: the spawn tool; a click on the arena sends a unit there.
                    budgetBefore = director.LiveBudget;
                    aim = () => (x + 4f, z + 4f);
                    break;
                case 1: // Q: the trap tool; a click sets a trap.
                    trapsBefore = director.Traps.Count;
                    aim = () => (x - 4f, z - 4f);
                    break;
                case 2: // Q: back to possess; a click on one of the master's units takes it over.
                    if (mine == 0) return;
                    // The aim follows the unit's current position every frame and gives null once
                    // it is gone.
                    aim = () => director.Snapshot?.Agents.FirstOrDefault(a => a.EntityId == mine && a.IsAlive) is { EntityId: > 0 } unit
                        ? (unit.X, unit.Z) : null;
                    break;
                case 3: // D held walks the possessed unit east.
                    possessedId = director.PossessedEntityId;
                    if (snapshot.Agents.FirstOrDefault(a => a.EntityId == possessedId && a.IsAlive) is not { EntityId: > 0 } body) return;
                    (startX, heldFrom) = (body.X, director.CurrentTick);
                    GameClient.Key('d', true);
                    step++;
                    return;
                case 4:
                    // D stays held for 75 simulation ticks, counted on the director's tick rather
                    // than on frames.
                    if (director.CurrentTick < heldFrom + 75) return;
                    GameClient.Key('d', false);
                    // The distance walked is the change in the possessed unit's X.
                    walked = snapshot.Agents.FirstOrDefault(a => a.EntityId == possessedId).X - startX;
                    step++;
                    return;
                default:
                    return;
            }
            // Only cases 0–2 reach this point. A Q tap after setting the aim switches to the next
            // tool, as the case comments say.
            GameClient.Key('q', true);
            GameClient.Key('q', false);
        });

        Assert.Equal(0, exit);
        Assert.NotNull(match);
        // The scenario start gives the player the master seat.
        Assert.True(match!.IsMasterSeat);
        Assert.True(spawned, "the click did not spawn");
        Assert.True(trapped, "the click did not set a trap");
        Assert.True(possessed, "the click did not possess: " + refusal);
        Assert.True(walked > 1f, $"the possessed unit walked {walked} m while D was held");
        Assert.True(match.IsFinished, "the match did not reach its result");
        Assert.NotEqual(MatchOutcome.InProgress, match.Outcome);
        Assert.NotNull(match.Result);
        // The countdown's title names the wave that its banner announces ("Wave 1 of 3").
        Assert.Equal(countdown?.Banner?.Replace(" of ", "/") + " is coming", countdown?.Title);
    }

    [Fact]
    public void The_masters_lesson_waits_for_the_boss_after_move_attack_and_cast()
    {
        var lesson = new Client.LessonTrack();
        // The position moves 3 at t = 2, then the three flags are raised one per call at t = 3, 4
        // and 5. After the move and the first two flags, the lesson stands at Boss.
        lesson.Observe(0f, 0f, false, false, false, 1f);
        lesson.Observe(3f, 0f, false, false, false, 2f);
        lesson.Observe(3f, 0f, true, false, false, 3f);
        lesson.Observe(3f, 0f, false, true, false, 4f);
        Assert.Equal(Client.LessonStep.Boss, lesson.Current);
        lesson.Observe(3f, 0f, false, false, true, 5f);
        // The same flag held for BossSeconds more finishes the lesson, and Current becomes null.
        lesson.Observe(3f, 0f, false, false, true, 5f + Client.LessonTrack.BossSeconds);
        Assert.Null(lesson.Current);
    }

    [Fact]
    public void Learn_opens_the_guided_run_from_the_home_screen()
    {
        Client.MatchDirector? guided = null;
        var exit = GameClient.Run(["--smoke", "20"], (frame, game) =>
        {
            if (frame == 5) GameClient.Point(game, 640, 360);
            // L is held for frames 20–23. As soon as a director appears, the run is set to end 0.5
            // later.
            if (frame == 20) GameClient.Key('l', true);
            if (frame == 23) GameClient.Key('l', false);
            if (((Client.MatchRooms)game.RoomData).Director is { } director && guided is null)
            {
                guided = director;
                game.ExitAfter(0.5f);
            }
        });

        Assert.Equal(0, exit);
        Assert.NotNull(guided);
        Assert.True(guided!.Practice.Guided);
        Assert.False(guided.IsMasterSeat);
        // The guided run opens and stays waiting for start.
        Assert.Equal(Client.LocalPracticeState.WaitingForStart, guided.Practice.State);
    }

    [Fact]
    public void Rig_lab_pages_and_writes_a_numbered_sequence_and_the_effect_lab_opens()
    {
        var pages = new List<int>();
        var lab = GameClient.Run(["--rig-lab", "--smoke", "10"], (frame, game) =>
        {
            var rooms = (Client.RigLabRooms)game.RoomData;
            // A page is appended only when it changes, so [0, 1] means one Page Down moved exactly
            // one page.
            if (pages.Count == 0 || pages[^1] != rooms.Page) pages.Add(rooms.Page);
            if (frame == 5) GameClient.Point(game, 640, 360);
            if (frame == 20) GameClient.Key(0xff56, true); // Page Down
            if (frame == 23) GameClient.Key(0xff56, false);
            if (frame == 40) game.Close();
        });
        var sequence = Directory.CreateTempSubdirectory("galtarex-lab-").FullName;
        // The review run writes numbered PNGs into the sequence folder. The asserts expect 120 of
        // them, 0000.png to 0119.png.
        var review = GameClient.Run(["--rig-lab", "101", "--lab-sequence", sequence]);
        var effects = Path.Combine(sequence, "effects.png");
        var effectLab = GameClient.Run(["--effect-lab", "--smoke", "2", "--screenshot", effects]);

        Assert.Equal(0, lab);
        Assert.Equal([0, 1], pages);
        Assert.Equal(0, Client.RigLabScreen.BrokenPoses);
        Assert.Equal(0, review);
        Assert.Equal(120, Directory.GetFiles(sequence, "????.png").Length);
        Assert.True(File.Exists(Path.Combine(sequence, "0119.png")));
        Assert.Equal(0, effectLab);
        Assert.True(new FileInfo(effects).Length > 0);
        // A row whose skill has no family (recipe "None") draws nothing.
        var rows = (object[])typeof(Talnodor.TopDown.ElvoLin.SkillEffectSheet).GetField("Rows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        Assert.All(rows, row => Assert.NotEqual(Talnodor.TopDown.Aldeto.SkillVisualFamily.None, Talnodor.TopDown.Aldeto.SkillVisualProfiles.Family((int)row.GetType().GetProperty("Skill")!.GetValue(row)!)));
        Directory.Delete(sequence, true);
    }

    [Fact]
    public void Smoke_ends_by_itself_and_writes_the_screenshot()
    {
        // A unique temp name keeps runs from reading each other's screenshot.
        var shot = Path.Combine(Path.GetTempPath(), $"galtarex-smoke-{Guid.NewGuid():N}.png");
        var started = DateTime.UtcNow;

        var exit = GameClient.Run(["--smoke", "3", "--screenshot", shot]);

        Assert.Equal(0, exit);
        // A smoke value of 3 must take at least 3 s, with 60 s as an upper bound.
        Assert.InRange(DateTime.UtcNow - started, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(60));
        // The file must begin with the PNG signature bytes.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(shot)[..4]);
        File.Delete(shot);
    }

    [Fact]
    public void Saved_settings_with_a_non_string_directory_or_a_non_object_client_keep_the_defaults()
    {
        // A number in place of the directory string falls back to the default directory given. A
        // string in place of the client object gives no language and the same default directory.
        var path = Path.Combine(Directory.CreateTempSubdirectory("galtarex-settings-").FullName, "galtarex.config.json");
        File.WriteAllText(path, """{"client":{"directory":5}}""");
        Assert.Equal("boot:7000", Client.ClientSettingsStore.Load(path, new GaltarexClientConfig(), "boot:7000").Directory);
        File.WriteAllText(path, """{"client":"lobby"}""");
        Assert.Null(Client.ClientSettingsStore.LoadLanguage(path));
        Assert.Equal("boot:7000", Client.ClientSettingsStore.Load(path, new GaltarexClientConfig(), "boot:7000").Directory);
    }

    private static (int Exit, string Out, string Err) Console(string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (System.Console.Out, System.Console.Error);
        System.Console.SetOut(output);
        System.Console.SetError(error);
        try
        {
            // The writers are swapped only around Main and restored in finally, even when Main
            // throws.
            return (Client.Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            System.Console.SetOut(oldOut);
            System.Console.SetError(oldErr);
        }
    }

    /// <summary>Arena metres to world pixels, then through the camera's view to window pixels.</summary>
    private static SFML.System.Vector2f Pixel(TalvoVia.Game game, float x, float z)
    {
        var view = game.Camera.WorldView;
        var viewport = game.Camera.Viewport;
        var size = game.Window!.Size;
        // Metres become world pixels at 32 per metre, then a fraction of the camera view, then
        // viewport and window pixels. For example, with view left 0, width 1280, a full viewport
        // and a 1280-pixel window, x = 1 m lands on pixel 32.
        return new((x * 32f - view.Left) / view.Width * viewport.Width * size.X + viewport.Left * size.X,
            (z * 32f - view.Top) / view.Height * viewport.Height * size.Y + viewport.Top * size.Y);
    }
}
