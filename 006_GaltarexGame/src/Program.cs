/*
 * Parses the command-line flags and stops early for help, version or a flag error; otherwise it
 * runs the game inside a crash-reporting wrapper. Run loads the config and logs its warnings, then
 * sets the language and movement keys from the flags or the saved settings and sizes the window.
 * It copies the review flags into static holders and picks a room set and a first room by mode.
 * Fixtures passes the smoke flags to the match room sets, and the game is then built, given any
 * timed exit, and run until it closes.
 */
using TalvoVia;
using SFML.System;
using SFML.Window;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// The client's start: reads the flags, the config and the language, sizes the window, builds the room set the mode
/// asks for and runs the game until it closes.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var options = GameOptions.Parse(args);
        // Help and version are tested before the flag error, so either one exits with 0 whatever
        // Error holds.
        if (options.Mode == GameMode.Help)
        {
            foreach (var line in GameOptions.Usage) Console.WriteLine(line);
            return 0;
        }
        if (options.Mode == GameMode.Version)
        {
            Console.WriteLine(GameOptions.VersionLine);
            return 0;
        }
        // Bad flags exit with 2, apart from the 1 used for a crash or a scenario that fails to
        // load.
        if (options.Error is not null)
        {
            Console.Error.WriteLine("Galtarex.Game: " + options.Error);
            foreach (var line in GameOptions.Usage) Console.Error.WriteLine(line);
            return 2;
        }

        // This handler reports exceptions that nothing catches, such as those on other threads;
        // exceptions thrown by Run on this thread are reported by the catch below instead.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashReport.Write(e.ExceptionObject as Exception);
        try
        {
            return Run(options);
        }
        catch (Exception crash)
        {
            CrashReport.Write(crash);
            return 1;
        }
        finally
        {
            // Runs on a normal return and after a crash alike, so logging is shut down only after
            // any crash report is written.
            LoggingBootstrap.Shutdown();
        }
    }

    private static int Run(GameOptions options)
    {
        var (config, warnings) = GaltarexConfig.Load();
        // Logging is set up before the config warnings are written, so they follow the config's
        // own logging settings.
        LoggingBootstrap.Apply(config.Logging, "game");
        foreach (var warning in warnings) LoggingBootstrap.Warn(warning);

        Assets.UsePlaceholderForMissingImages = true;
        var settingsPath = ClientSettingsStore.DefaultPath;
        // A language given on the command line wins; otherwise the one stored in the settings file
        // is used.
        Loc.Initialize(Loc.DefaultDirectory, options.LanguageGiven ? options.Language : ClientSettingsStore.LoadLanguage(settingsPath));
        // Sets the layout that LayoutCharacterInput reads on every frame for the movement keys.
        KeyboardLayout.Use(ClientSettingsStore.LoadMovementKeys(settingsPath));

        var desktop = VideoMode.DesktopMode;
        var window = ClientWindowLayout.Resolve(options, config.Client, new Vector2u(desktop.Width, desktop.Height));

        // The review flags go into static holders before the game is built or any room loads.
        UiReview.State = options.SmokeUi;
        RigLabReviewOptions.SequenceDirectory = options.LabSequence;
        RigLabReviewOptions.Time = options.LabTime;
        RigLabReviewOptions.Scale = options.LabScale;
        RigLabReviewOptions.Overlay = options.LabOverlay;

        RoomData rooms;
        string first;
        switch (options.Mode)
        {
            case GameMode.RigLab:
                rooms = new RigLabRooms(options.RigLabPage, options.RigBenchmark);
                first = RigLabRooms.Lab;
                break;
            case GameMode.EffectLab:
                rooms = new EffectLabRooms(options.EffectLabPage);
                first = EffectLabRooms.Lab;
                break;
            case GameMode.Join:
                rooms = Fixtures(new MatchRooms(options.JoinHost!, options.JoinPort, options.Role, options.DisplayName, options.ClassId), options);
                first = MatchRooms.Match;
                break;
            case GameMode.LocalMatch:
            {
                // Falls back to the default scenario name when none was given; a scenario that
                // fails to load prints its detail and recovery text and exits with 1 before any
                // window opens.
                var loaded = ScenarioLoader.TryLoadByName(options.ScenarioName ?? BattlefieldDefaults.ScenarioName);
                if (loaded.Scenario is not { } scenario)
                {
                    Console.Error.WriteLine("Galtarex.Game: " + loaded.TechnicalDetail + Environment.NewLine + "  " + loaded.RecoveryText);
                    return 1;
                }
                rooms = Fixtures(new MatchRooms(scenario, options.Seed, config.Telemetry, options.Pot, config.Social,
                    options.Role, options.ClassId, config.Pilots), options);
                first = MatchRooms.Match;
                break;
            }
            default:
                rooms = Fixtures(new MatchRooms(options.DirectoryHost ?? "127.0.0.1",
                    options.DirectoryPort ?? config.Server.BattlefieldPort, new AccountService(config.Accounts),
                    ScenarioLoader.ListAvailable(), config.Telemetry, config.Social, config.Client, config.Pilots)
                {
                    HostRequested = options.HostCoop,
                    // A named directory opens its room browser at once.
                    BrowseRequested = options.DirectoryHost is not null,
                }, options);
                first = MatchRooms.Battlefield;
                break;
        }

        // The logical UI size is the window size divided by UiScale; for example, a 1920×1080
        // window with a UI scale of 2 gives a 960×540 UI that is drawn twice as large.
        var game = new TalvoVia.Game(rooms, window.Width, window.Height, "Galtarex", window.Fullscreen,
            UiScaleMode.Expand, window.Width / options.UiScale, window.Height / options.UiScale);
        // A smoke run ends once the given seconds have passed, and when a screenshot path is set,
        // that last frame is saved to it.
        if (options.SmokeSeconds is { } seconds)
        {
            if (options.Screenshot is { } screenshot) game.ExitAfter(seconds, screenshot);
            else game.ExitAfter(seconds);
        }
        // Called before Run, outside any frame, so the first room is entered at once.
        game.LoadRoom(first);
        game.Run();
        return 0;
    }

    /// <summary>The smoke fixtures the flags ask the match rooms for.</summary>
    private static MatchRooms Fixtures(MatchRooms rooms, GameOptions options)
    {
        rooms.SmokeInitialTool = options.SmokeTool;
        rooms.SmokePilot = options.SmokePilot;
        rooms.SmokeMaster = options.SmokeMaster;
        rooms.SmokeLeaveSeconds = options.SmokeLeaveSeconds;
        rooms.SmokeHomeSolo = options.SmokeHomeSolo;
        rooms.SmokeBow = options.SmokeBow;
        rooms.SmokeSlot = options.SmokeSlot;
        rooms.SmokeBattlefieldPanel = options.SmokePanel;
        rooms.RigOverridePath = options.RigOverride;
        // The shot is set only when the flag holds all three parts, and the screenshot path is
        // taken as given alongside it.
        if (options.SmokeShot is (var kind, var delay, var which))
            rooms.SmokeShot = (kind, delay, which, options.Screenshot!);
        return rooms;
    }
}
