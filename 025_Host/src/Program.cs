/*
 * Parses the command line, answers help and version before any configuration is read, then loads
 * configuration, sets up logging and hands control to the handler for the chosen mode. Every
 * handler returns the process exit code: 2 comes from a usage error through PrintUsage, 1 from
 * load, startup or runtime failures, and a local scenario run adds 3 for defeat and 4 for
 * undecided. The three network modes share one shutdown pattern: a CancellationTokenSource is
 * cancelled by a Ctrl+C handler, or by the supervising process through standard input, and the
 * handler is removed again in a finally. Main's finally shuts logging down once any mode reached
 * after configuration load returns.
 */
using System.Text;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;
using Galtarex.Host;
using Galtarex.Host.Battlefield;
using Galtarex.Host.Serve;
using Galtarex.Match;

// ---------------------------------------------------------------------
//  Entry point for the wave-match host: runs or validates authored
//  scenarios, serves one match over the network, runs the battlefield
//  room server or a public worker, certifies a scenario, or drives the
//  deterministic simulation for N ticks and prints its state hash.
// ---------------------------------------------------------------------

internal class Program
{
    /// <summary>
    /// The returned int is the process exit code. Help and Version return before configuration and
    /// logging exist, so they never reach the finally that shuts logging down.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Parsing does not throw on bad input; it records the problem in options.Error, which is
        // only acted on after logging is set up.
        HostOptions options = HostOptions.Parse(args);

        if (options.Mode == HostMode.Help)
        {
            return PrintUsage();
        }

        if (options.Mode == HostMode.Version)
        {
            Console.WriteLine(HostOptions.VersionLine);
            return 0;
        }

        (GaltarexConfig config, IReadOnlyList<string> notes) =
            GaltarexConfig.Load();

        // Everything from here on runs inside this try, so LoggingBootstrap.Shutdown runs on every
        // exit, including usage errors and the early returns of sub-commands.
        try
        {
            // --verbose means the log file records VERBOSE.
            GaltarexLoggingConfig logging = options.Verbose
                ? config.Logging with { Level = GaltarexLogLevel.Verbose }
                : config.Logging;
            // Only file-related failures are caught; any other exception from Apply leaves Main
            // and still passes through the outer finally.
            try
            {
                LoggingBootstrap.Apply(logging, "host");
            }
            catch (Exception error)
                when (error is IOException
                          or UnauthorizedAccessException
                          or NotSupportedException)
            {
                // The log FILE could not be opened (read-only tree,
                // disk full); console logging still works — say so and
                // continue rather than refusing to run.
                Console.Error.WriteLine(
                    "Galtarex.Host: the configured log file could not be "
                    + "opened (" + error.Message + "); continuing with "
                    + "console logging only.");
                // This retry keeps the configured level but drops the file, so logging goes to the
                // console only, also for the sub-command re-applies below.
                logging = logging with { File = null };
                // This second Apply is not guarded, so if console-only logging also fails, the
                // exception propagates out of Main.
                LoggingBootstrap.Apply(logging, "host");
            }

            // The notes come from GaltarexConfig.Load, but they are written only now, so they
            // reach the logging sink configured just above rather than being lost.
            foreach (string note in notes)
            {
                LoggingBootstrap.Warn(note);
            }

            // A parse error is reported only after configuration notes have been logged. It
            // returns exit code 2 through PrintUsage.
            if (options.Error is not null)
            {
                return PrintUsage(options.Error);
            }

            switch (options.Mode)
            {
                case HostMode.Battlefield:
                {
                    // The sub-command re-reads the full args together with ServeArgsFrom and the
                    // loaded config, so its own parse errors come back in battlefield.Error rather
                    // than in options.Error.
                    BattlefieldOptions battlefield = BattlefieldOptions.Parse(
                        args, options.ServeArgsFrom, config);
                    if (battlefield.Error is not null)
                    {
                        return PrintUsage(battlefield.Error);
                    }

                    // This re-applies the start-up logging settings with the level raised.
                    if (battlefield.Verbose && !options.Verbose)
                    {
                        // This builds on the local logging value, which already has File set to
                        // null if the file could not be opened, so the raised level does not retry
                        // the failed file.
                        LoggingBootstrap.Apply(
                            logging with
                            {
                                Level = GaltarexLogLevel.Verbose
                            },
                            "host");
                    }

                    return await RunBattlefieldAsync(battlefield);
                }

                case HostMode.PublicWorker:
                    // The scenario-name option is passed straight through as the worker's manifest
                    // path.
                    return await RunPublicWorkerAsync(options.ScenarioName);

                case HostMode.CertifyScenario:
                    // Only the listed exception types become exit code 1 with a logged refusal;
                    // any other exception escapes to Main's finally.
                    try
                    {
                        GaltarexScenarioClear clear =
                            await PublicScenarioCertification.RunAsync(
                                options.ScenarioName,
                                options.WorkerManifest,
                                options.EvidenceDirectory,
                                config.Social,
                                config.Pilots);
                        // Success prints one CERTIFIED line with the scenario id, revision, final
                        // tick and evidence hash, and exits 0.
                        Console.WriteLine(
                            $"CERTIFIED scenario={clear.ScenarioId} " +
                            $"revision={clear.Revision} ticks={clear.FinalTick} " +
                            $"evidence={clear.EvidenceHash}");
                        return 0;
                    }
                    catch (Exception error)
                        when (error is IOException or System.Text.Json.JsonException
                                   or ArgumentException or InvalidOperationException)
                    {
                        // The console line names only the failure type.
                        LoggingBootstrap.Error(
                            "Scenario certification refused (" +
                            error.GetType().Name + ").");
                        return 1;
                    }

                case HostMode.Smoke:
                    return Smoke(options.Ticks, options.Seed);

                case HostMode.Run:
                    // The exit code reflects the match outcome, not just whether the run worked: 0
                    // victory, 3 defeat, 4 undecided.
                    return RunScenario(options, config.Telemetry,
                        config.Social, config.Pilots);

                case HostMode.ListScenarios:
                    return ListScenarios();

                case HostMode.Validate:
                    return ValidateScenario(options.ScenarioName);

                case HostMode.Serve:
                {
                    ServeOptions serve = ServeOptions.Parse(
                        args, options.ServeArgsFrom, config);
                    if (serve.Error is not null)
                    {
                        return PrintUsage(serve.Error);
                    }

                    // --verbose given to the sub-command raises the log
                    // level as well.
                    if (serve.Verbose && !options.Verbose)
                    {
                        LoggingBootstrap.Apply(
                            logging with
                            {
                                Level = GaltarexLogLevel.Verbose
                            },
                            "host");
                    }

                    // Telemetry, social and pilot settings come from the file configuration. Only
                    // the network options come from the serve sub-command's own parse.
                    return await ServeAsync(
                        serve, config.Telemetry, config.Social, config.Pilots);
                }

                default:
                    // A mode with no case here gets the usage text with exit 0, because no error
                    // string is passed.
                    return PrintUsage();
            }
        }
        finally
        {
            // Runs on every path out (success, usage, failure).
            LoggingBootstrap.Shutdown();
        }
    }

    /// <summary>
    /// Serves ONE scenario match. A supervised room first reads its
    /// options from the private parent pipe. Ctrl+C settles the room:
    /// everyone is told the room is closing, then the process exits cleanly.
    /// </summary>
    internal static async Task<int> ServeAsync(
        ServeOptions options,
        GaltarexTelemetryConfig telemetry,
        GaltarexSocialConfig social,
        GaltarexPilotsConfig pilots)
    {
        // In supervised mode the options are replaced by what the parent writes on standard input.
        // Without redirected input there is no parent pipe, so the call fails at once with a usage
        // error (exit 2).
        if (options.Supervised)
        {
            if (Console.IsInputRedirected is not true)
            {
                return PrintUsage(
                    "A supervised room requires its private parent pipe");
            }

            // The ten-second limit applies to the wait, not to the read itself: BootstrapAsync
            // gets CancellationToken.None, and WaitAsync throws OperationCanceledException on
            // timeout, which the catch below turns into exit 1.
            using (CancellationTokenSource bootstrapTimeout =
                new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try
                {
                    options = await Task.Run(
                            () => PublicRoomControl.BootstrapAsync(
                                options, Console.In, CancellationToken.None))
                        .WaitAsync(bootstrapTimeout.Token);
                }
                catch (Exception error)
                    when (error is IOException or System.Text.Json.JsonException
                               or ArgumentException or InvalidOperationException
                               or OperationCanceledException)
                {
                    LoggingBootstrap.Warn(
                        "Public bootstrap refused (" + error.GetType().Name + ").");
                    return 1;
                }
            }
        }

        ScenarioDefinition definition;
        try
        {
            // The scenario is loaded after any supervised bootstrap, so the name used is the one
            // the parent supplied.
            definition = ScenarioLoader.LoadByName(options.ScenarioName);
        }
        catch (Exception error)
            when (error is ScenarioFormatException or FileNotFoundException
                       or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        MatchServer server;
        try
        {
            server = new MatchServer(
                options, definition, telemetry, social, pilots);
        }
        catch (InvalidOperationException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        using (server)
        using (CancellationTokenSource shutdown = new CancellationTokenSource())
        {
            // The first Ctrl+C sets Cancel to true, so the process keeps running while the server
            // winds down on the cancelled token. A second Ctrl+C returns early and leaves Cancel
            // false, so the runtime ends the process in the usual way.
            void OnCancel(object? _, ConsoleCancelEventArgs eventArgs)
            {
                if (shutdown.IsCancellationRequested)
                {
                    return; // graceful wind-down in progress; Ctrl+C is idempotent
                }
                eventArgs.Cancel = true; // settle the room, never kill it
                Console.WriteLine(
                    "SERVE stopping (Ctrl+C) — telling clients and settling…");
                shutdown.Cancel();
            }

            Console.CancelKeyPress += OnCancel;
            // The control task shares the shutdown source with the server and keeps reading the
            // same standard input the bootstrap used. It exists only for supervised rooms.
            Task? controlTask = options.Supervised
                ? PublicRoomControl.RunAsync(server, Console.In, shutdown)
                : null;
            try
            {
                // The server's own return value becomes the exit code. A socket failure while
                // listening is turned into exit 1 with a hint about the port.
                return await server.RunAsync(shutdown.Token);
            }
            catch (System.Net.Sockets.SocketException error)
            {
                // Most commonly "address already in use": the chosen
                // port is taken.
                Console.Error.WriteLine(
                    $"Cannot listen on port {options.Port}: "
                    + $"{error.SocketErrorCode} — "
                    + "pick a free port with --port <n>, or stop whatever "
                    + "is using it.");
                return 1;
            }
            finally
            {
                // This finally runs before the using blocks dispose the server and the token
                // source, so the control task is cancelled and awaited while both still exist.
                if (controlTask is not null)
                {
                    // Cancel the private control channel before the
                    // service exits.
                    await shutdown.CancelAsync();
                    await controlTask;
                }
                // The handler captures the shutdown source, so it is removed before that source is
                // disposed.
                Console.CancelKeyPress -= OnCancel;
            }
        }
    }

    /// <summary>
    /// Starts the battlefield server, which runs each room in its own
    /// process, and stops it on Ctrl+C or when the supervising parent
    /// closes standard input.
    /// </summary>
    internal static async Task<int> RunBattlefieldAsync(
        BattlefieldOptions options)
    {
        // --parent-stdin makes the parent's standard input the shutdown signal, so it requires
        // that input to be redirected; otherwise the result is exit 2.
        if (options.ParentStdin && Console.IsInputRedirected is not true)
        {
            return PrintUsage(
                "--parent-stdin requires a supervising game process");
        }

        BattlefieldServer server;
        try
        {
            server = new BattlefieldServer(options, new RoomProcessGateway());
        }
        catch (InvalidOperationException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        using (server)
        using (CancellationTokenSource shutdown = new())
        {
            if (options.ParentStdin)
            {
                // Started without being awaited. ReadToEndAsync completes when the parent closes
                // its end of the pipe, and the token is then cancelled. If shutdown was already
                // cancelled by Ctrl+C, the read ends with OperationCanceledException, which is
                // swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _ = await Console.In.ReadToEndAsync(shutdown.Token);
                        shutdown.Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                });
            }

            void OnCancel(object? _, ConsoleCancelEventArgs eventArgs)
            {
                if (shutdown.IsCancellationRequested)
                {
                    return; // graceful wind-down in progress; idempotent
                }
                // As with serve, only the first Ctrl+C is absorbed. Later presses leave Cancel
                // false and end the process.
                eventArgs.Cancel = true; // shut down gracefully instead
                Console.WriteLine(
                    "BATTLEFIELD stopping (Ctrl+C) — killing room processes…");
                shutdown.Cancel();
            }

            Console.CancelKeyPress += OnCancel;
            try
            {
                // The server's result becomes the exit code. A listen failure on the chosen port
                // gives exit 1.
                return await server.RunAsync(shutdown.Token);
            }
            catch (System.Net.Sockets.SocketException error)
            {
                Console.Error.WriteLine(
                    $"Cannot listen on port {options.Port}: "
                    + $"{error.SocketErrorCode} — "
                    + "pick a free port with --port <n>, or stop whatever "
                    + "is using it.");
                return 1;
            }
            finally
            {
                Console.CancelKeyPress -= OnCancel;
            }
        }
    }

    /// <summary>
    /// Headless deterministic smoke: runs the scripted simulation for the
    /// given ticks and prints its state hash as lowercase hex on stdout so
    /// a script can compare two runs with a simple string equality check.
    /// </summary>
    internal static int Smoke(int ticks, ulong seed)
    {
        using MatchSimulation simulation = new(seed);
        // If content failed to load, the reason goes to stderr with exit 1 and no ticks are run.
        if (!simulation.ContentLoaded)
        {
            Console.Error.WriteLine("Content load failed: " + simulation.ContentMessage);
            return 1;
        }

        ulong hash = simulation.RunScripted(ticks);
        // The x16 format pads to sixteen lowercase hex digits, so a hash of 0x1F prints as
        // 000000000000001f and two equal runs give identical lines.
        Console.WriteLine($"SMOKE ticks={ticks} seed={seed} hash={hash:x16}");
        return 0;
    }

    /// <summary>
    /// Runs one complete wave match end to end: builds the room from the
    /// scenario, runs it to a terminal outcome (or the tick budget), then
    /// settles the pot and prints a machine-comparable result line.
    /// </summary>
    internal static int RunScenario(
        HostOptions options,
        GaltarexTelemetryConfig telemetry,
        GaltarexSocialConfig social,
        GaltarexPilotsConfig pilots)
    {
        // The options are copied into locals once, and only these values are used for the rest of
        // the run.
        string scenarioName = options.ScenarioName;
        ulong seed = options.Seed;
        long pot = options.Pot;
        int maxTicks = options.MaxTicks;
        bool verbose = options.Verbose;

        // A load failure prints the loader's message and exits 1, before any session exists.
        ScenarioDefinition definition;
        try
        {
            definition = ScenarioLoader.LoadByName(scenarioName);
        }
        catch (Exception error)
            when (error is ScenarioFormatException or FileNotFoundException
                       or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        MatchSession session;
        try
        {
            session = MatchSession.Create(
                definition, seed, social, pilots);
        }
        catch (InvalidOperationException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }

        // The identity is loaded from the binary directory and the seed. It is printed after the
        // outcome and also written into the telemetry summary. The using declarations after it
        // dispose the session and the monitor when the method returns.
        MatchIdentity identity = MatchIdentity.Load(System.AppContext.BaseDirectory, seed);
        using MatchSession owned = session; // the host settles and disposes
        using MatchMonitor monitor = MatchMonitor.For(
            session, telemetry.HeartbeatSeconds);

        // The header line goes out before the session starts, so it appears even if the run later
        // produces no events.
        Console.WriteLine(
            $"SCENARIO {definition.Name} (id={definition.Id} rev={definition.Revision}) " +
            $"arena={definition.Arena.ArenaIndex} seed={seed} waves={definition.Waves.Count}");
        // The handlers are attached before Start, so any wave, banner or trap events raised while
        // starting are printed as well. Each line shows the session's current tick at the moment
        // of the event.
        session.Match.Waves.WaveStarted += index => Console.WriteLine(
            $"  t={session.CurrentTick,6} WAVE {index} started " +
            $"(live budget {session.Match.Triggers.LiveBudget})");
        session.Match.Waves.WaveCleared += index => Console.WriteLine(
            $"  t={session.CurrentTick,6} WAVE {index} cleared");
        session.Match.Triggers.Banner += message => Console.WriteLine(
            $"  t={session.CurrentTick,6} BANNER {message}");
        session.Match.Traps.Detonated += (trap, hits) => Console.WriteLine(
            $"  t={session.CurrentTick,6} TRAP {trap.Kind} hit {hits}");
        // Per-player feedback is printed only in verbose mode.
        if (verbose)
        {
            session.Simulation.PlayerFeedback +=
                (playerId, message) => Console.WriteLine(
                    $"  t={session.CurrentTick,6} FEEDBACK #{playerId} {message}");
        }

        // The seat list is printed after Start because Start is what admits the seats.
        session.Start(); // admits seats + synchronizes waves/triggers
        Console.WriteLine("  seats: " + string.Join(", ",
            session.World.Seats.Select(x =>
                $"{x.DisplayName}#{x.Id}{(x.IsBot ? " (bot)" : string.Empty)}")));

        MatchOutcome outcome;
        if (verbose)
        {
            // Drive in observation slices: after each slice, print the
            // phase and live counts, then every seat and up to ten
            // agents from the latest snapshot.
            outcome = MatchOutcome.Undecided;
            // Verbose runs advance in slices of 250 ticks so state can be printed between them.
            // For example, maxTicks 600 gives slices of 250, 250 and 100, and the loop stops early
            // as soon as the session reports it is finished.
            const int observationSlice = 250;
            for (int done = 0;
                 done < maxTicks && !session.IsFinished;
                 done += observationSlice)
            {
                int slice = Math.Min(observationSlice, maxTicks - done);
                session.Tick(slice);
                // The snapshot may be null. The agent count then prints as 0 and the per-seat and
                // per-agent lines are skipped.
                BrileTec.Simulation.Snapshot.WorldStateSnapshot? snapshot =
                    session.Simulation.LastSnapshot;
                Console.WriteLine(
                    $"  t={session.CurrentTick,6} state={session.Match.Phases.Phase} " +
                    $"master={session.World.CountLiveMasterUnits()} " +
                    $"challengers={session.World.CountLiveChallengers()} " +
                    $"agents={snapshot?.Agents.Count ?? 0}");
                if (snapshot is not null)
                {
                    foreach (
                        BrileTec.Simulation.Snapshot.PlayerSnapshot player
                        in snapshot.Players)
                    {
                        Console.WriteLine($"      seat #{player.PlayerId} {player.Username} " +
                            $"({player.X:F1},{player.Y:F1}) hp={player.Health:F0}/{player.MaxHealth:F0} " +
                            $"alive={player.IsAlive} running={player.IsRunning}");
                    }

                    // Only agents on team 0 or team 1 are listed, and at most the first ten of
                    // them.
                    foreach (
                        BrileTec.Simulation.AI.AIAgentSnapshot agent
                        in snapshot.Agents.Where(a => a.TeamId == 0 || a.TeamId == 1).Take(10))
                    {
                        Console.WriteLine($"      #{agent.EntityId} team={agent.TeamId} {agent.DisplayName} " +
                            $"({agent.X:F1},{agent.Z:F1}) hp={agent.Health:F0}/{agent.MaxHealth:F0} " +
                            $"state={agent.CurrentState} target={agent.TargetEntityId} alive={agent.IsAlive}");
                    }
                }
            }

            // The loop does not decide the outcome itself; it reads it from the session
            // afterwards, so it can still be Undecided when the budget runs out.
            outcome = session.Outcome;
        }
        else
        {
            // Without verbose output, the session runs the whole tick budget in one call and
            // returns the outcome directly.
            outcome = session.Run(maxTicks);
        }

        // The pot is settled whatever the outcome, including an undecided match.
        PrizeBreakdown settlement = session.Match.Settle(pot);

        if (verbose)
        {
            // Per-seat combat tallies.
            foreach (
                ChallengerResult tally in session.World.BuildChallengerResults())
            {
                Console.WriteLine($"  SEAT #{tally.ChallengerId} {tally.DisplayName} " +
                    $"dmg={tally.DamageDealt:F0} deaths={tally.Deaths} survived={tally.Survived}");
            }
        }

        // This line carries the outcome, waves cleared out of the authored count, the final tick
        // and the last state hash in sixteen hex digits, so two runs can be compared as text.
        Console.WriteLine(
            $"OUTCOME {outcome} waves={session.Match.Waves.WavesCleared}/{definition.Waves.Count} " +
            $"ticks={session.CurrentTick} hash={session.Simulation.LastStateHash:x16}");
        foreach (PrizeAward award in settlement.Awards)
        {
            Console.WriteLine(
                $"  PRIZE #{award.ChallengerId} {award.Amount} — {award.Reason}");
        }
        Console.WriteLine(
            $"  POT {settlement.Pot} returned={settlement.ReturnedToMaster} " +
            $"burned={settlement.Burned} balances={settlement.Balances}");
        Console.WriteLine("  " + identity.ToTranscriptLine());

        // The challenger results are built again here for the summary, independent of the verbose
        // tally above. A null path means no summary file was reported, and no line is printed.
        if (telemetry.Enabled)
        {
            string? summaryPath = monitor.WriteSummary(
                telemetry.ResolveDirectory(),
                definition,
                seed,
                session.World.BuildChallengerResults(),
                settlement,
                identity);
            if (summaryPath is not null)
            {
                Console.WriteLine("  SUMMARY " + summaryPath);
            }
        }

        // Any outcome other than Victory or Defeat maps to 4.
        return outcome switch
        {
            MatchOutcome.Victory => 0,
            MatchOutcome.Defeat => 3,
            _ => 4, // Undecided after the tick budget
        };
    }

    /// <summary>
    /// Prints the authored scenario catalog with each scenario's display
    /// name and wave count — or "(invalid)" when a file fails the same
    /// strict loader <c>--validate</c> uses, so an operator sees exactly
    /// what <c>--scenario &lt;name&gt;</c> would accept.
    /// </summary>
    internal static int ListScenarios()
    {
        // No scenarios gives exit 1 with a hint. Otherwise the result is 0 even if some listed
        // files fail to load.
        IReadOnlyList<string> names = ScenarioLoader.ListAvailable();
        if (names.Count == 0)
        {
            Console.WriteLine(
                $"No scenarios in '{ScenarioLoader.DefaultContentDirectory}'.");
            Console.WriteLine(
                "Author one under content/scenarios/ and rebuild — content is copied beside the binaries.");
            return 1;
        }

        Console.WriteLine($"SCENARIOS in {ScenarioLoader.DefaultContentDirectory}");
        foreach (string name in names)
        {
            try
            {
                // Each name is loaded with the same strict loader the run and validate modes use.
                // A failure prints an invalid marker in place of the details.
                ScenarioDefinition definition = ScenarioLoader.LoadByName(name);
                Console.WriteLine(
                    $"  {name,-24} {definition.Name} — {definition.Waves.Count} wave(s), " +
                    $"{definition.Challengers.Slots} seat(s), arena {definition.Arena.ArenaIndex}");
            }
            catch (Exception error)
                when (error is ScenarioFormatException or FileNotFoundException or IOException)
            {
                Console.WriteLine($"  {name,-24} (invalid — run --validate {name})");
            }
        }

        return 0;
    }

    /// <summary>
    /// Loads one authored scenario through the same strict path the
    /// match host uses and reports cross-reference problems in one
    /// batch — broken content is rejected here, never silently altered.
    /// </summary>
    internal static int ValidateScenario(string scenarioName)
    {
        // Success prints one VALID summary line and exits 0. Format problems are printed as a
        // numbered batch and other load failures as their message, both with exit 1.
        try
        {
            ScenarioDefinition definition = ScenarioLoader.LoadByName(scenarioName);
            Console.WriteLine(
                $"VALID {scenarioName} — {definition.Name}, {definition.Waves.Count} wave(s), " +
                $"{definition.Units.Count} unit(s), {definition.Triggers.Count} trigger(s), " +
                $"{definition.Challengers.Slots} seat(s)");
            return 0;
        }
        catch (ScenarioFormatException error)
        {
            // The exception carries every problem found. For example, three errors print as lines
            // numbered 1, 2 and 3 under one heading with the count.
            Console.Error.WriteLine($"INVALID {scenarioName} ({error.Errors.Count} problem(s)) in {error.Origin}:");
            for (int index = 0; index < error.Errors.Count; index++)
            {
                Console.Error.WriteLine($"  {index + 1}. {error.Errors[index]}");
            }

            return 1;
        }
        catch (Exception error)
            when (error is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Loads the public worker manifest, reads the worker credentials as
    /// one line from the broker pipe on standard input (within ten
    /// seconds) and runs the outbound worker. Ctrl+C settles only this
    /// worker.
    /// </summary>
    internal static async Task<int> RunPublicWorkerAsync(string manifestPath)
    {
        // Credentials arrive only on standard input, so without a redirected pipe the worker
        // refuses at once with exit 2.
        if (Console.IsInputRedirected is not true)
        {
            return PrintUsage(
                "The public worker requires its broker bootstrap pipe");
        }

        using CancellationTokenSource shutdown = new();
        // Unlike the serve and battlefield handlers, this one absorbs every Ctrl+C and only
        // cancels the shared token.
        void OnCancel(object? _, ConsoleCancelEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
            shutdown.Cancel();
        }

        Console.CancelKeyPress += OnCancel;
        try
        {
            // The manifest load uses the shutdown token, so a Ctrl+C during loading is reported as
            // a clean exit 0 by the first catch.
            PublicWorkerOptions manifest =
                await PublicWorkerOptions.LoadAsync(manifestPath, shutdown.Token);
            using CancellationTokenSource startup =
                CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
            // The ten-second limit is linked to shutdown, so either Ctrl+C or the timeout ends the
            // wait for credentials.
            startup.CancelAfter(TimeSpan.FromSeconds(10));
            StringBuilder secret = new();
            char[] character = new char[1];
            // Reads one character at a time until end of input or a newline, which is not kept.
            // The read uses CancellationToken.None, so the timeout abandons the wait rather than
            // stopping the read. At most 8192 characters are accepted; the next non-newline
            // character throws.
            await Task.Run(async () =>
            {
                while (await Console.In.ReadAsync(
                    character.AsMemory(), CancellationToken.None) != 0
                    && character[0] != '\n')
                {
                    if (secret.Length >= 8192)
                    {
                        throw new InvalidOperationException(
                            "Worker credential exceeds its bound.");
                    }
                    secret.Append(character[0]);
                }
            }).WaitAsync(startup.Token);
            // The second argument is true only when the manifest sets a positive bridge health
            // port.
            PublicWorkerBootstrap bootstrap =
                PublicWorkerBootstrap.Parse(
                    secret.ToString(), manifest.BridgeHealthPort > 0);
            // The builder is emptied once the line has been parsed, so it no longer holds the
            // credential text.
            secret.Clear();
            using PublicWorkerClient platform = new(
                new Uri(manifest.PlatformUrl),
                manifest.Environment,
                manifest.WorkerId,
                manifest.WorkerKeyId,
                bootstrap.WorkerSecret);
            using PublicBattlefieldWorker worker = new(
                manifest.Environment,
                manifest.WorkerId,
                manifest.MaximumRooms,
                manifest.Release,
                platform,
                manifest.HasHeadroom,
                manifest.StateDirectory,
                null,
                bootstrap.PeerSecret,
                manifest.BridgeHealthPort);
            // The worker runs until the shutdown token is cancelled. A normal return gives exit 0.
            await worker.RunAsync(shutdown.Token);
            return 0;
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception error)
            when (error is IOException or System.Text.Json.JsonException
                       or ArgumentException or InvalidOperationException
                       or OperationCanceledException)
        {
            // A worker that cannot load its manifest, read its
            // credentials or run must fail closed; the console line
            // names only the failure type.
            LoggingBootstrap.Error(
                "Public worker stopped (" + error.GetType().Name + ").");
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= OnCancel;
        }
    }

    /// <summary>
    /// Without an error, the usage text goes to stdout with exit 0. With an error, for example "bad
    /// port", it prints "Galtarex.Host: bad port." followed by the usage lines to stderr and
    /// returns 2.
    /// </summary>
    internal static int PrintUsage(string? error = null)
    {
        // Bad invocation goes to stderr with a non-zero exit; --help is a
        // deliberate query and goes to stdout with exit 0.
        TextWriter output = error is null ? Console.Out : Console.Error;
        if (error is not null)
        {
            output.WriteLine($"Galtarex.Host: {error}.");
        }

        foreach (string line in HostOptions.Usage)
        {
            output.WriteLine(line);
        }

        return error is null ? 0 : 2;
    }
}
