/*
 * Runs the Galtarex host in one mode chosen from the command line: help or version, a battlefield
 * server, a public worker, scenario certification, a smoke run, a console scenario run, scenario
 * listing or validation, or serving a match room. Main parses options, loads configuration,
 * applies logging with a console-only fallback, replays configuration warnings, then hands off to
 * one of the mode methods, and logging is shut down in a finally block once configuration has
 * loaded. The long-running modes share one cancellation source: Ctrl+C triggers it, and some modes
 * also trigger it from a stdin pipe. Each detaches its Ctrl+C handler in finally and turns a
 * SocketException into a hint about the port.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Galtarex.Contracts;
using Galtarex.Host;
using Galtarex.Host.Battlefield;
using Galtarex.Host.Serve;
using Galtarex.Match;

/// <summary>
/// Galtarex.Host — entry point.
/// </summary>
class Program
{
    /// <summary>
    /// Returns the process exit code. Help and version are answered before configuration or logging
    /// is touched, so they work even when the configuration cannot be read.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        var opts = HostOptions.Parse(args);
        // Fail with no message prints the usage text to stdout and exits with 0, so help is not
        // treated as an error.
        if (opts.Mode == HostMode.Help)return Fail();
        if (opts.Mode == HostMode.Version)
        {
            Console.WriteLine(HostOptions.VersionLine);
            return 0;
        }
        // Configuration warnings are collected rather than logged here, because logging is only
        // configured a few lines below; they are emitted once it is.
        var (cfg, warnings) = GaltarexConfig.Load();
        try
        {
            // The record copy raises only this host's level to Debug for --verbose and leaves
            // cfg.Logging unchanged.
            var logging = opts.Verbose ? cfg.Logging with { Level = GaltarexLogLevel.Debug } : cfg.Logging;
            try
            {
                LoggingBootstrap.Apply(logging, "host");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                Console.Error.WriteLine(
                    "Galtarex.Host: the configured log file could not be opened (" + e.Message +
                    "); continuing with console logging only.");
                // Retries with the file sink removed, so a bad log path downgrades to console
                // logging instead of stopping the host; later re-applies keep the downgrade.
                logging = logging with { File = null };
                LoggingBootstrap.Apply(logging, "host");
            }
            foreach (var w in warnings)LoggingBootstrap.Warn(w);
            // An option parse error is reported only after logging is up, and goes through Fail
            // with a message, so usage goes to stderr and the exit code is 2.
            if (opts.Error != null)return Fail(opts.Error);

            if (opts.Mode == HostMode.Battlefield)
            {
                // Battlefield arguments are read from the same argument array over the loaded
                // configuration. Its own verbose flag re-applies logging at Debug only when the
                // host-level --verbose has not already done so.
                var battlefield = BattlefieldOptions.Parse(args, opts.ServeArgsFrom, cfg);
                if (battlefield.Error != null)return Fail(battlefield.Error);
                if (battlefield.Verbose && !opts.Verbose)
                    LoggingBootstrap.Apply(logging with { Level = GaltarexLogLevel.Debug }, "host");
                return await RunBattlefieldAsync(battlefield);
            }

            if (opts.Mode == HostMode.PublicWorker)
                return await RunPublicWorkerAsync(opts.ScenarioName);

            if (opts.Mode == HostMode.CertifyScenario)
            {
                try
                {
                    // Certification runs with CancellationToken.None, so Ctrl+C does not stop it
                    // part-way. On success it prints one CERTIFIED line with the scenario id,
                    // revision, final tick and evidence hash.
                    var clear = await PublicScenarioCertification.RunAsync(
                        opts.ScenarioName, opts.WorkerManifest, opts.EvidenceDirectory,
                        cfg.Social, cfg.Pilots, CancellationToken.None);
                    Console.WriteLine(
                        $"CERTIFIED scenario={clear.ScenarioId} revision={clear.Revision} ticks={clear.FinalTick} evidence={clear.EvidenceHash}");
                    return 0;
                }
                catch (Exception e) when (e is IOException or JsonException or ArgumentException or InvalidOperationException)
                {
                    // Only the exception type name is logged, not its message. Exception types
                    // outside the filter propagate out of Main, and the finally still shuts
                    // logging down.
                    LoggingBootstrap.Error("Scenario certification refused (" + e.GetType().Name + ").");
                    return 1;
                }
            }

            if (opts.Mode == HostMode.Smoke)return RunSmoke(opts.Ticks, opts.Seed);

            if (opts.Mode == HostMode.Run)
                return RunScenario(opts, cfg.Telemetry, cfg.Social, cfg.Pilots);

            if (opts.Mode == HostMode.ListScenarios)return ListScenarios();

            if (opts.Mode == HostMode.Validate)return ValidateScenario(opts.ScenarioName);

            if (opts.Mode == HostMode.Serve)
            {
                // Serve arguments are layered over the loaded configuration.
                var serve = ServeOptions.Parse(args, opts.ServeArgsFrom, cfg);
                if (serve.Error != null)return Fail(serve.Error);
                if (serve.Verbose && !opts.Verbose)
                    LoggingBootstrap.Apply(logging with { Level = GaltarexLogLevel.Debug }, "host");
                return await RunServeAsync(serve, cfg.Telemetry, cfg.Social, cfg.Pilots);
            }
            // A mode not handled above falls back to printing usage with exit code 0.
            return Fail();
        }
        finally
        {
            // Runs on every path after configuration loads, including early returns and exceptions
            // that propagate.
            LoggingBootstrap.Shutdown();
        }
    }
    /// <summary>
    /// Public worker: the credential line is read from redirected stdin, so an interactive console
    /// is refused. The order is: hook Ctrl+C, load the manifest, read the credential within a
    /// bounded time, then build the platform client and the worker and run until shutdown is
    /// cancelled.
    /// </summary>
    static async Task<int> RunPublicWorkerAsync(string manifestPath)
    {
        if (!Console.IsInputRedirected)
            return Fail("The public worker requires its broker bootstrap pipe");
        using var shutdown = new CancellationTokenSource();
        // Setting args.Cancel keeps the process alive so the worker can stop through the token
        // instead of being terminated.
        ConsoleCancelEventHandler cancel = (_, args) => { args.Cancel = true; shutdown.Cancel(); };
        Console.CancelKeyPress += cancel;
        try
        {
            var manifest = await PublicWorkerOptions.LoadAsync(manifestPath, shutdown.Token);
            PublicWorkerBootstrap bootstrap;
            using (var startup = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token))
            {
                // The 10-second limit covers only reading the credential line, not loading the
                // manifest. Because the source is linked, Ctrl+C still cancels it early.
                startup.CancelAfter(TimeSpan.FromSeconds(10));
                var secret = new StringBuilder();
                var buffer = new char[1];
                // The read itself is given CancellationToken.None. WaitAsync is what stops the
                // wait when the startup token fires, and it throws OperationCanceledException.
                await Task.Run(async () =>
                {
                    // Characters are read one at a time until a newline or end of stream. The
                    // newline itself is not added to the credential.
                    while (await Console.In.ReadAsync(buffer.AsMemory(), CancellationToken.None) != 0 && buffer[0] != '\n')
                    {
                        // Up to 8192 characters are accepted; the 8193rd throws, which the catch
                        // below turns into exit code 1.
                        if (secret.Length >= 8192)
                            throw new InvalidOperationException("Worker credential exceeds its bound.");
                        secret.Append(buffer[0]);
                    }
                }).WaitAsync(startup.Token);
                // The second argument tells Parse whether the manifest configures a bridge health
                // port (a value above 0).
                bootstrap = PublicWorkerBootstrap.Parse(secret.ToString(), manifest.BridgeHealthPort > 0);
                // The builder is emptied as soon as the bootstrap values have been parsed out of
                // it.
                secret.Clear();
            }

            using var platform = new PublicWorkerClient(
                new Uri(manifest.PlatformUrl), manifest.Environment, manifest.WorkerId,
                manifest.WorkerKeyId, bootstrap.WorkerSecret);
            using var worker = new PublicBattlefieldWorker(
                manifest.Environment, manifest.WorkerId, manifest.MaximumRooms, manifest.Release,
                platform, manifest.HasHeadroom, manifest.StateDirectory,
                peerSecret: bootstrap.PeerSecret, bridgeHealthPort: manifest.BridgeHealthPort);
            await worker.RunAsync(shutdown.Token);
            return 0;
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { return 0; }
        catch (Exception e) when (e is IOException or JsonException or ArgumentException
            or InvalidOperationException or OperationCanceledException)
        {
            LoggingBootstrap.Error("Public worker stopped (" + e.GetType().Name + ").");
            return 1;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }
    /// <summary>
    /// Shared usage printer. Without a message it writes usage to stdout and returns 0. With a
    /// message it writes to stderr and returns 2; for example, Fail("bad port") prints
    /// "Galtarex.Host: bad port." followed by the usage lines.
    /// </summary>
    static int Fail(string? error = null)
    {
        var o = error == null ? Console.Out : Console.Error;
        if (error != null)o.WriteLine("Galtarex.Host: " + error + ".");
        foreach (var line in HostOptions.Usage)o.WriteLine(line);
        return error == null ? 0 : 2;
    }

    /// <summary>
    /// `-- List` — enumerate the loadable scenarios in the content
    /// directory.
    /// </summary>
    static int ListScenarios()
    {
        // No scenarios at all gives exit code 1. Once at least one exists, the exit code is 0 even
        // if some of them fail to load.
        var names = ScenarioLoader.ListAvailable();
        if (names.Count == 0)
        {
            Console.WriteLine($"No scenarios in '{ScenarioLoader.DefaultContentDirectory}'.");
            Console.WriteLine("Author one under content/scenarios/ and rebuild — content is copied beside the binaries.");
            return 1;
        }
        Console.WriteLine($"SCENARIOS in {ScenarioLoader.DefaultContentDirectory}");
        foreach (var name in names)
        {
            try
            {
                // Every listed scenario is fully loaded to report its wave, seat and arena counts.
                // A load failure prints an "invalid" line for that name instead of stopping the
                // listing.
                var scenario = ScenarioLoader.LoadByName(name);
                Console.WriteLine(
                    $"  {name,-24} {scenario.Name} — {scenario.Waves.Count} wave(s), {scenario.Challengers.Slots} seat(s), arena {scenario.Arena.ArenaIndex}");
            }
            catch (Exception e) when (e is ScenarioFormatException or FileNotFoundException or IOException)
            {
                Console.WriteLine($"  {name,-24} (invalid — run --validate {name})");
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 and prints a VALID summary for a loadable scenario. Format problems are listed on
    /// stderr, numbered from 1, after the file they came from, and give exit code 1.
    /// </summary>
    static int ValidateScenario(string scenarioName)
    {
        try
        {
            var scenario = ScenarioLoader.LoadByName(scenarioName);
            Console.WriteLine(
                $"VALID {scenarioName} — {scenario.Name}, {scenario.Waves.Count} wave(s), {scenario.Units.Count} unit(s), {scenario.Triggers.Count} trigger(s), {scenario.Challengers.Slots} seat(s)");
            return 0;
        }
        catch (ScenarioFormatException e)
        {
            Console.Error.WriteLine($"INVALID {scenarioName} ({e.Errors.Count} problem(s)) in {e.Origin}:");
            for (var i = 0; i < e.Errors.Count; i++)
                Console.Error.WriteLine($"  {i + 1}. {e.Errors[i]}");
            return 1;
        }
        catch (Exception e) when (e is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Serving proceeds in this order: an optional LAN bootstrap, an optional supervised bootstrap
    /// (each replaces the options with an updated copy), the scenario load, the server
    /// construction, then running until shutdown. Each refusal before the run returns 1.
    /// </summary>
    static async Task<int> RunServeAsync(
        ServeOptions options, GaltarexTelemetryConfig telemetry,
        GaltarexSocialConfig social, GaltarexPilotsConfig pilots)
    {
        if (options.LanOwned)
        {
            // A LAN-owned room cannot also be supervised and must have its stdin redirected.
            if (options.Supervised || !Console.IsInputRedirected)
                return Fail("A LAN-owned room requires its private directory pipe and cannot be public");
            try
            {
                // WaitAsync with a timeout raises TimeoutException after 10 seconds, which is
                // caught below and refuses the room with exit code 1.
                var lan = await Task.Run(() => LanRoomBootstrap.ReadAsync(Console.In, options.RoomId))
                    .WaitAsync(TimeSpan.FromSeconds(10));
                options = options with { LanBootstrap = lan };
            }
            catch (Exception e) when (e is IOException or JsonException or InvalidOperationException
                or OperationCanceledException or TimeoutException)
            {
                LoggingBootstrap.Warn("LAN bootstrap refused (" + e.GetType().Name + ").");
                return 1;
            }
        }

        if (options.Supervised)
        {
            if (!Console.IsInputRedirected)
                return Fail("A supervised room requires its private parent pipe");
            using (var bootstrapTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try
                {
                    // Here the timeout comes from a token, so an expiry surfaces as
                    // OperationCanceledException. The stderr line reports stage and code, using
                    // the refusal's own Code when the exception is a PublicBootstrapRefusal and
                    // the type name otherwise.
                    options = await Task.Run(() => PublicRoomControl.BootstrapAsync(options, Console.In, CancellationToken.None))
                        .WaitAsync(bootstrapTimeout.Token);
                }
                catch (Exception e) when (e is IOException or JsonException or ArgumentException
                    or InvalidOperationException or OperationCanceledException)
                {
                    Console.Error.WriteLine(
                        "Galtarex.Host startup refused: stage=public-bootstrap code=" +
                        (e is PublicBootstrapRefusal refusal ? refusal.Code : e.GetType().Name));
                    LoggingBootstrap.Warn("Public bootstrap refused (" + e.GetType().Name + ").");
                    return 1;
                }
            }
        }

        ScenarioDefinition scenario;
        try { scenario = ScenarioLoader.LoadByName(options.ScenarioName); }
        catch (Exception e) when (e is ScenarioFormatException or FileNotFoundException
                                     or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        MatchServer server;
        // Constructor failures of this one exception type are reported by message with exit code
        // 1. The server is wrapped in using only once it has been built.
        try { server = new MatchServer(options, scenario, telemetry, social, pilots); }
        catch (InvalidOperationException e) { Console.Error.WriteLine(e.Message); return 1; }

        using (server)
        {
            using var shutdown = new CancellationTokenSource();
            // The first Ctrl+C suppresses process termination and cancels shutdown so clients can
            // be told. A second press returns early without setting e.Cancel, so the default
            // termination goes ahead.
            ConsoleCancelEventHandler onCancel = (_, e) =>
            {
                if (shutdown.IsCancellationRequested)return;
                e.Cancel = true;
                Console.WriteLine("SERVE stopping (Ctrl+C) — telling clients and settling…");
                shutdown.Cancel();
            };
            Console.CancelKeyPress += onCancel;
            // Only supervised rooms run the stdin control loop. It is handed the server, stdin and
            // the shutdown source itself.
            Task? control = options.Supervised ? PublicRoomControl.RunAsync(server, Console.In, shutdown) : null;
            try
            {
                return await server.RunAsync(shutdown.Token);
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine(
                    $"Cannot listen on port {options.Port}: {e.SocketErrorCode} — " +
                    "pick a free port with --port <n>, or stop whatever is using it.");
                return 1;
            }
            finally
            {
                // Shutdown is cancelled before the control task is awaited, so the loop, which
                // holds the same source, is signalled even when the server returned on its own.
                if (control != null)
                {
                    await shutdown.CancelAsync();
                    await control;
                }
                Console.CancelKeyPress -= onCancel;
            }
        }
    }

    /// <summary>
    /// Battlefield: Ctrl+C or, with --parent-stdin, the end of stdin cancels shutdown. RunAsync
    /// then returns and the server is disposed.
    /// </summary>
    static async Task<int> RunBattlefieldAsync(BattlefieldOptions options)
    {
        if (options.ParentStdin && !Console.IsInputRedirected)
            return Fail("--parent-stdin requires a supervising game process");

        BattlefieldServer server;
        try { server = new BattlefieldServer(options, new RoomProcessGateway()); }
        catch (InvalidOperationException e) { Console.Error.WriteLine(e.Message); return 1; }

        using (server)
        {
            using var shutdown = new CancellationTokenSource();
            if (options.ParentStdin)
            {
                // The supervising process closing our stdin means it is gone.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Console.In.ReadToEndAsync(shutdown.Token);
                        shutdown.Cancel();
                    }
                    catch (OperationCanceledException) { }
                });
            }
            ConsoleCancelEventHandler onCancel = (_, e) =>
            {
                if (shutdown.IsCancellationRequested)return;
                // As in serve mode, only the first Ctrl+C is intercepted; a second press lets the
                // process terminate.
                e.Cancel = true;
                Console.WriteLine("BATTLEFIELD stopping (Ctrl+C) — killing room processes…");
                shutdown.Cancel();
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                return await server.RunAsync(shutdown.Token);
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine(
                    $"Cannot listen on port {options.Port}: {e.SocketErrorCode} — " +
                    "pick a free port with --port <n>, or stop whatever is using it.");
                return 1;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }
    }

    /// <summary>
    /// The seeded simulation runs the given number of scripted ticks and prints the resulting hash
    /// as 16 lowercase hex digits; for example, a hash of 255 prints as 00000000000000ff. If
    /// content fails to load, it returns 1 before any tick runs.
    /// </summary>
    static int RunSmoke(int ticks, ulong seed)
    {
        using var simulation = new MatchSimulation(seed);
        if (!simulation.ContentLoaded)
        {
            Console.Error.WriteLine("Content load failed: " + simulation.ContentMessage);
            return 1;
        }
        var hash = simulation.RunScripted(ticks);
        Console.WriteLine($"SMOKE ticks={ticks} seed={seed} hash={hash:x16}");
        return 0;
    }

    /// <summary>
    /// Console match run: load the scenario, create a session, attach the console event printers,
    /// start, run to maxTicks or to the finish, settle the pot, print the results and optionally a
    /// telemetry summary.
    /// </summary>
    static int RunScenario(
        HostOptions options, GaltarexTelemetryConfig telemetry,
        GaltarexSocialConfig social, GaltarexPilotsConfig pilots)
    {
        var scenarioName = options.ScenarioName;
        var seed = options.Seed;
        var pot = options.Pot;
        var maxTicks = options.MaxTicks;
        var verbose = options.Verbose;
        ScenarioDefinition scenario;
        try { scenario = ScenarioLoader.LoadByName(scenarioName); }
        catch (Exception e) when (e is ScenarioFormatException or FileNotFoundException
                                     or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        MatchSession session;
        try { session = MatchSession.Create(scenario, seed, social, pilots); }
        catch (InvalidOperationException e) { Console.Error.WriteLine(e.Message); return 1; }
        // The identity is loaded from the binaries' directory with the same seed, and it is
        // printed as the last transcript line.
        var identity = MatchIdentity.Load(AppContext.BaseDirectory, seed);
        using var recorded = session;
        using var monitor = MatchMonitor.For(session, telemetry.HeartbeatSeconds);

        Console.WriteLine(
            $"SCENARIO {scenario.Name} (id={scenario.Id} rev={scenario.Revision}) " +
            $"arena={scenario.Arena.ArenaIndex} seed={seed} waves={scenario.Waves.Count}");

        // The handlers are attached before Start so that events raised from the first tick onward
        // are printed.
        session.Match.Waves.WaveStarted += i => Console.WriteLine(
            $"  t={session.CurrentTick,6} WAVE {i} started (live budget {session.Match.Triggers.LiveBudget})");
        session.Match.Waves.WaveCleared += i => Console.WriteLine(
            $"  t={session.CurrentTick,6} WAVE {i} cleared");
        session.Match.Triggers.Banner += m => Console.WriteLine(
            $"  t={session.CurrentTick,6} BANNER {m}");
        session.Match.Traps.Detonated += (trap, hits) => Console.WriteLine(
            $"  t={session.CurrentTick,6} TRAP {trap.Kind} hit {hits}");
        // The feedback handler is always attached but prints only when verbose is on.
        session.Simulation.PlayerFeedback += (id, m) =>
        {
            if (verbose)Console.WriteLine($"  t={session.CurrentTick,6} FEEDBACK #{id} {m}");
        };

        session.Start();
        Console.WriteLine(
            "  seats: " + string.Join(", ", session.World.Seats.Select(
                x => $"{x.DisplayName}#{x.Id}{(x.IsBot ? " (bot)" : string.Empty)}")));
        MatchOutcome outcome;
        if (verbose)
        {
            // Walk the match in slices and dump the snapshot between them.
            outcome = MatchOutcome.InProgress;
            // The match advances in slices of 250 ticks, with a shorter final slice; for example,
            // maxTicks 600 runs 250, 250, then 100. The loop ends early once the session reports
            // it is finished.
            for (var done = 0; done < maxTicks && !session.IsFinished; done += 250)
            {
                session.Tick(Math.Min(250, maxTicks - done));
                var snap = session.Simulation.LastSnapshot;
                Console.WriteLine(
                    $"  t={session.CurrentTick,6} state={session.Match.Phases.Phase} " +
                    $"master={session.World.CountLiveMasterUnits()} " +
                    $"challengers={session.World.CountLiveChallengers()} " +
                    $"agents={snap?.Agents.Count ?? 0}");
                if (snap != null)
                {
                    foreach (var pl in snap.Players)
                        Console.WriteLine(
                            $"      seat #{pl.PlayerId} {pl.Username} " +
                            $"({pl.X:F1},{pl.Y:F1}) hp={pl.Health:F0}/{pl.MaxHealth:F0} " +
                            $"alive={pl.IsAlive} running={pl.IsRunning}");
                    // Only agents on team 0 or 1 are printed, and at most 10 per slice, to keep
                    // the dump short.
                    foreach (var ag in snap.Agents.Where(a => a.TeamId is 0 or 1).Take(10))
                        Console.WriteLine(
                            $"      #{ag.EntityId} team={ag.TeamId} {ag.DisplayName} " +
                            $"({ag.X:F1},{ag.Z:F1}) hp={ag.Health:F0}/{ag.MaxHealth:F0} " +
                            $"state={ag.CurrentState} target={ag.TargetEntityId} alive={ag.IsAlive}");
                }
            }
            outcome = session.Outcome;
        }
        else outcome = session.Run(maxTicks);

        // The pot is settled after the run whatever the outcome, and the settlement feeds the
        // prize lines and the summary.
        var settlement = session.Match.Settle(pot);
        if (verbose)foreach (var result in session.World.BuildChallengerResults())
                Console.WriteLine(
                    $"  SEAT #{result.ChallengerId} {result.DisplayName} " +
                    $"dmg={result.DamageDealt:F0} deaths={result.Deaths} survived={result.Survived}");

        Console.WriteLine(
            $"OUTCOME {outcome} waves={session.Match.Waves.WavesCleared}/{scenario.Waves.Count} " +
            $"ticks={session.CurrentTick} hash={session.Simulation.LastStateHash:x16}");
        foreach (var award in settlement.Awards)
            Console.WriteLine($"  PRIZE #{award.ChallengerId} {award.Amount} — {award.Reason}");
        Console.WriteLine(
            $"  POT {settlement.Pot} returned={settlement.ReturnedToMaster} " +
            $"burned={settlement.Burned} balances={settlement.Balances}");
        Console.WriteLine("  " + identity.ToTranscriptLine());

        // The summary file is written only when telemetry is enabled, and its path is printed only
        // when WriteSummary returns one.
        if (telemetry.Enabled)
        {
            var summaryPath = monitor.WriteSummary(
                telemetry.ResolveDirectory(), scenario, seed,
                session.World.BuildChallengerResults(), settlement, identity);
            if (summaryPath != null)Console.WriteLine("  SUMMARY " + summaryPath);
        }

        // Exit codes: challengers 0, master 3, anything else 4.
        return outcome switch
        {
            MatchOutcome.ChallengerVictory => 0,
            MatchOutcome.MasterVictory => 3,
            _ => 4,
        };
    }
}
