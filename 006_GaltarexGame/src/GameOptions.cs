/*
 * Turns the raw argument array into one immutable GameOptions record and decides which mode the
 * game starts in. Parse first scans every argument for help or version, which win outright. It
 * then walks the flags left to right, rebuilding the record with `with` for each one and moving
 * the index past any value it consumes. Once all flags are read, it checks which flags need which
 * others, and only then picks the Mode. Any failure returns straight away as the record built so
 * far with Error set. The two version properties read the assembly's attributes and share no state
 * with parsing.
 */
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Galtarex.Game;

/// <summary>The parsed command line, and nothing else. Bad flags do not throw; asking for nonsense sets `Error`.</summary>
public sealed record GameOptions
{
  public float? LabTime { get; init; }
  /// <summary>
  /// Stays 1 unless --lab-scale gives a value, which must fall within 0.5 to 4.
  /// </summary>
  public float LabScale { get; init; } = 1f;
  public bool LabOverlay { get; init; }
  public string? LabSequence { get; init; }
  /// <summary>
  /// Left at the enum's default value when Parse finds no help, version, lab, join or local-match
  /// flag, as with no arguments, --directory alone or --host-coop alone.
  /// </summary>
  public GameMode Mode { get; init; }
  public bool HostCoop { get; init; }
  /// <summary>
  /// Non-null means parsing stopped at the first problem; the other properties then hold whatever
  /// was parsed before it.
  /// </summary>
  public string? Error { get; init; }
  public string? ScenarioName { get; init; }
  public ulong? Seed { get; init; }
  /// <summary>
  /// --pot accepts zero, so a pot of 0 is valid and only negatives are refused.
  /// </summary>
  public long Pot { get; init; } = 1000;
  public string? JoinHost { get; init; }
  /// <summary>
  /// The same 47777 is passed to TrySplitHostPort as the default for --join, so a bare host and an
  /// unset join agree.
  /// </summary>
  public int JoinPort { get; init; } = 47777;
  public string? DirectoryHost { get; init; }
  /// <summary>
  /// Null when --directory names no port, because Parse maps TrySplitHostPort's default of 0 to
  /// null.
  /// </summary>
  public int? DirectoryPort { get; init; }
  /// <summary>
  /// Parse trims and lowercases --role, so this only ever holds "master" or "challenger".
  /// </summary>
  public string Role { get; init; } = "master";
  public string DisplayName { get; init; } = string.Empty;
  /// <summary>
  /// Separates an explicit --name from the default; `--name ""` leaves DisplayName empty but sets
  /// this true, since an empty token passes TryValue.
  /// </summary>
  public bool NameGiven { get; init; }
  public string ClassId { get; init; } = string.Empty;
  public int RigLabPage { get; init; }
  public int EffectLabPage { get; init; }
  public bool RigBenchmark { get; init; }
  public float? SmokeSeconds { get; init; }
  public bool SmokePilot { get; init; }
  public bool SmokeMaster { get; init; }
  public float? SmokeLeaveSeconds { get; init; }
  public bool SmokeHomeSolo { get; init; }
  public bool SmokeBow { get; init; }
  public int? SmokeSlot { get; init; }
  /// <summary>
  /// Holds the shot kind as typed, a delay in seconds (0.04 unless given) and which occurrence to
  /// capture (1 unless given).
  /// </summary>
  public (string, float, int)? SmokeShot { get; init; }
  public string? SmokeUi { get; init; }
  public float UiScale { get; init; } = 1f;
  public string? Screenshot { get; init; }
  public string? RigOverride { get; init; }
  public MasterTool? SmokeTool { get; init; }
  public string? SmokePanel { get; init; }
  public int? WindowWidth { get; init; }
  public int? WindowHeight { get; init; }
  /// <summary>
  /// Null when neither --fullscreen nor --windowed appears; if both do, the later one wins.
  /// </summary>
  public bool? Fullscreen { get; init; }
  public string? Language { get; init; }
  /// <summary>
  /// Language null with this true means --language auto was asked for, as distinct from no
  /// --language at all.
  /// </summary>
  public bool LanguageGiven { get; init; }

  /// <summary>First line every console answer starts with, so a grepped server log names what answered it.</summary>
  public static string VersionLine
  {
    get
    {
      // Unlike DisplayVersion, this keeps the informational version whole, including anything
      // after a '+'.
      var info = typeof(GameOptions).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      if (info is null)
        info = typeof(GameOptions).Assembly.GetName().Version?.ToString() ?? "unknown";
      return "Galtarex.Game " + info;
    }
  }

  /// <summary>The assembly's informational version (`v0.1.0`), falling back to the numeric one during a host-less test run.</summary>
  public static string DisplayVersion
  {
    get
    {
      // GetExecutingAssembly here is the assembly holding GameOptions, so both properties read the
      // same attributes.
      var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      if (info is null)
        info = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
      var plus = info.IndexOf('+');
      // Drops build metadata after '+', so "0.1.0+abc" becomes "v0.1.0"; plus > 0 means a '+' in
      // first position is kept.
      return "v" + (plus > 0 ? info[..plus] : info);
    }
  }

  /// <summary>Everything the flags ask for. `--help` lists this.</summary>
  public static IReadOnlyList<string> Usage { get; } =
  [
    "Usage: Galtarex.Game [--directory <host[:port]>]                       # the Battlefield browser",
    "       Galtarex.Game --scenario <name> [--role master|challenger] [--class <s>] [--seed <n>] [--pot <n>]",
    "       Galtarex.Game --join <host[:port]> [--role master|challenger] [--name <s>] [--class <s>]",
    "       Galtarex.Game --host-coop                                      # host LAN rooms",
    "       Galtarex.Game --rig-lab [page]                                  # the animation contact sheet",
    "       Galtarex.Game --effect-lab [page]                               # the skill-effect contact sheet",
    "       Galtarex.Game --rig-benchmark [--smoke 10]                     # 200-rig CPU workload",
    "       Galtarex.Game --help | --version",
    "       ... [--resolution <width>x<height>] [--fullscreen|--windowed] [--language en|tr|fr|auto]",
    "       ... [--smoke <seconds>] [--screenshot <path>] [--rig-override <absolute-json>]",
    "       ... [--smoke-tool possess|spawn|trap] [--smoke-panel settings|create|admission|solo|friends]",
    "       ... [--ui-scale 1..1.5] [--smoke-ui expanded|help|inspect|follow|invalid|legend|briefing|paused (requires --smoke)]",
    "       ... [--smoke-pilot [--smoke-bow] [--smoke-slot <0-4>]] [--smoke-shot arrow|skill|skill=<id>|trap|swing|hit[:<seconds after it>[:<which one>]]]",
    "       ... [--smoke-master] [--smoke-leave <seconds>] [--smoke-home-solo (from the home screen, no match flags)]",
  ];

  /// <summary>Reads the args. Unknown flags, missing values and contradictory mode flags are errors. Flags may interleave freely.</summary>
  public static GameOptions Parse(string[] args)
  {
    ArgumentNullException.ThrowIfNull(args);

    var o = new GameOptions();
    var sawScenario = false;
    var sawLab = false;
    var sawEffectLab = false;
    // This pre-scan lets help or version win over any bad flag, so "--bogus --help" returns Help.
    // It also catches a value: in "--name -h" the -h triggers Help.
    foreach (var arg in args)
    {
      if (arg is "--help" or "-h" or "-?")
        return o with { Mode = GameMode.Help };
      if (arg is "--version")
        return o with { Mode = GameMode.Version };
    }

    // Flags that take a value call TryValue, which advances i past the value so the loop skips it.
    for (var i = 0; i < args.Length; i++)
    {
      var arg = args[i];
      switch (arg)
      {
        case "--rig-benchmark":
          // Counted as a rig-lab launch, so it goes through the same exclusivity checks and ends
          // in RigLab mode with RigBenchmark set.
          sawLab = true;
          o = o with { RigBenchmark = true };
          break;
        case "--host-coop":
          o = o with { HostCoop = true };
          break;

        case "--scenario":
          {
            if (!TryValue(args, ref i, arg, out var name, out var error))
              return o with { Error = error };
            o = o with { ScenarioName = name };
            sawScenario = true;
            break;
          }

        case "--seed":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = error };
            if (!ulong.TryParse(raw, out var seed))
              return o with { Error = arg + " expects a whole number, got '" + raw + "'" };
            o = o with { Seed = seed };
            // --seed on its own counts as a local-match request, so LocalMatch can be chosen with
            // ScenarioName still null; --pot does the same.
            sawScenario = true;
            break;
          }

        case "--pot":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = error };
            // Parsed with the invariant culture; "-5" is refused by the sign check, and "0" is
            // accepted.
            if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pot) || pot < 0)
              return o with { Error = arg + " expects a non-negative whole number, got '" + raw + "'" };
            o = o with { Pot = pot };
            sawScenario = true;
            break;
          }

        case "--join":
          {
            // Any TryValue failure is replaced by a message that explains the host:port form.
            if (!TryValue(args, ref i, arg, out var target, out var error))
              return o with { Error = arg + " needs a host, optionally host:port" };
            if (!TrySplitHostPort(target, 47777, out var host, out var port, out var portError))
              return o with { Error = portError + " in " + arg + " '" + target + "'" };
            o = o with { JoinHost = host, JoinPort = port };
            break;
          }

        case "--directory":
          {
            if (!TryValue(args, ref i, arg, out var target, out var error))
              return o with { Error = arg + " needs a host, optionally host:port" };
            // A default of 0 marks a missing port; "lobby:9000" gives port 9000, while "lobby"
            // gives 0, which becomes null below.
            if (!TrySplitHostPort(target, 0, out var host, out var port, out var portError))
              return o with { Error = portError + " in " + arg + " '" + target + "'" };
            o = o with { DirectoryHost = host, DirectoryPort = port == 0 ? null : port };
            break;
          }

        case "--role":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = error };
            // Normalised before the check, so " Challenger " is accepted as "challenger", but the
            // error quotes the raw text.
            var role = raw.Trim().ToLowerInvariant();
            if (role is not ("master" or "challenger"))
              return o with { Error = arg + " must be 'master' or 'challenger', got '" + raw + "'" };
            o = o with { Role = role };
            break;
          }

        case "--name":
          {
            if (!TryValue(args, ref i, arg, out var name, out var error))
              return o with { Error = error };
            o = o with { DisplayName = name, NameGiven = true };
            break;
          }

        case "--class":
          {
            // The class id is stored without checks here; the added text points the user to the
            // server's own list.
            if (!TryValue(args, ref i, arg, out var id, out var error))
              return o with { Error = error + " (the server lists its own on refusal)" };
            o = o with { ClassId = id };
            break;
          }

        case "--rig-lab":
          {
            // The page is optional. A following "--"-prefixed token is
            // the next flag, so the two combine in any order.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
              var raw = args[++i];
              // NumberStyles.None refuses signs and spaces, so "--rig-lab -1" consumes "-1" as the
              // page and fails; "--rig-lab --smoke 10" keeps page 0.
              if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var page))
                return o with { Error = arg + " expects a page number of 0 or more, got '" + raw + "'" };
              o = o with { RigLabPage = page };
            }
            // Set even without a page, so a bare --rig-lab still selects the lab.
            sawLab = true;
            break;
          }

        case "--effect-lab":
          {
            // Same optional page.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
              var raw = args[++i];
              // Same rules as the rig-lab page, writing EffectLabPage instead.
              if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var page))
                return o with { Error = arg + " expects a page number of 0 or more, got '" + raw + "'" };
              o = o with { EffectLabPage = page };
            }
            sawEffectLab = true;
            break;
          }

        // The directory a lab sequence renders from; it must be absolute.
        case "--lab-sequence":
          {
            // Both a missing value and a relative path give the same message; the path is stored
            // as typed, without normalising.
            if (!TryValue(args, ref i, arg, out var directory, out var error)
                || !Path.IsPathFullyQualified(directory))
              return o with { Error = "--lab-sequence needs an absolute directory" };
            o = o with { LabSequence = directory };
            break;
          }

        // The clock the sequence renders at.
        case "--lab-time":
          {
            // Any failure in the chain (no value, not a number, NaN or infinity, or outside
            // 0..600) gives one message.
            if (!TryValue(args, ref i, arg, out var raw, out var error)
                || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var time)
                || !float.IsFinite(time)
                || time is < 0f or > 600f)
              return o with { Error = "--lab-time requires 0..600 seconds" };
            o = o with { LabTime = time };
            break;
          }

        case "--lab-scale":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error)
                || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)
                || !float.IsFinite(scale)
                || scale is < 0.5f or > 4f)
              return o with { Error = "--lab-scale requires 0.5..4" };
            o = o with { LabScale = scale };
            break;
          }

        case "--lab-overlay":
          o = o with { LabOverlay = true };
          break;

        case "--smoke-ui":
          {
            // The word must match exactly in lower case, so "Help" is refused.
            if (!TryValue(args, ref i, arg, out var raw, out var error) || raw is not ("expanded" or "briefing" or "help" or "inspect" or "invalid" or "follow" or "legend" or "paused"))
              return o with { Error = "--smoke-ui needs expanded, help, inspect, follow, invalid, legend, briefing or paused" };
            o = o with { SmokeUi = raw };
            break;
          }

        case "--ui-scale":
          {
            // The bounds are inclusive, so exactly 1 and exactly 1.5 are accepted.
            if (!TryValue(args, ref i, arg, out var raw, out var error)
                || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)
                || !float.IsFinite(scale)
                || scale is < 1f or > 1.5f)
              return o with { Error = "--ui-scale needs 1..1.5" };
            o = o with { UiScale = scale };
            break;
          }

        // These switches only set booleans; the checks after the loop decide whether they are
        // allowed together.
        case "--smoke-pilot":
          o = o with { SmokePilot = true };
          break;
        case "--smoke-master":
          o = o with { SmokeMaster = true };
          break;
        case "--smoke-home-solo":
          o = o with { SmokeHomeSolo = true };
          break;

        case "--smoke-leave":
          {
            // Same finite 0..600 range as --lab-time; whether --smoke is present is checked after
            // the loop.
            if (!TryValue(args, ref i, arg, out var raw, out var error)
                || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var leave)
                || !float.IsFinite(leave)
                || leave is < 0f or > 600f)
              return o with { Error = "--smoke-leave needs 0 to 600 seconds" };
            o = o with { SmokeLeaveSeconds = leave };
            break;
          }

        case "--smoke-bow":
          o = o with { SmokeBow = true };
          break;

        case "--smoke-slot":
          {
            // NumberStyles.None plus the 0..4 range means "+2" or "5" both fail.
            if (!TryValue(args, ref i, arg, out var raw, out var error)
                || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var slot)
                || slot is < 0 or > 4)
              return o with { Error = "--smoke-slot needs a skill slot from 0 to 4" };
            o = o with { SmokeSlot = slot };
            break;
          }

        case "--smoke-shot":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = "--smoke-shot needs arrow, skill or trap, optionally :<seconds>" };
            // At most three parts, so "hit:0.5:2" gives ("hit", 0.5, 2), "arrow" gives ("arrow",
            // 0.04, 1), and in "hit:1:2:3" the third part is "2:3", which fails.
            var shotParts = raw.Split(':', 3);
            var shotDelay = 0.04f;
            var shotChoice = 1;
            // "skill=12" is a named skill, while "skill=0" or "skill=x" is not and must then be
            // one of the plain kinds, which it is not.
            var namedSkill = shotParts[0].StartsWith("skill=", StringComparison.Ordinal)
                && int.TryParse(shotParts[0].AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture, out var skillId)
                && skillId > 0;
            // && binds tighter than ||, so three separate failures are tested: an unknown kind, a
            // bad delay when one is given, and a bad choice when one is given.
            if (!namedSkill && shotParts[0] is not ("arrow" or "skill" or "trap" or "swing" or "hit")
                || shotParts.Length >= 2
                && (!float.TryParse(shotParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out shotDelay)
                    || !float.IsFinite(shotDelay)
                    || shotDelay is < 0f or > 5f)
                || shotParts.Length == 3
                && (!int.TryParse(shotParts[2], NumberStyles.None, CultureInfo.InvariantCulture, out shotChoice)
                    || shotChoice is < 1 or > 500))
              return o with { Error = "--smoke-shot needs arrow, skill, skill=<id>, trap, swing or hit, optionally :<seconds> from 0 to 5 and :<which one> from 1 to 500" };
            // The kind is stored as typed, so a named skill keeps its "skill=<id>" text.
            o = o with { SmokeShot = (shotParts[0], shotDelay, shotChoice) };
            break;
          }

        case "--smoke":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = arg + " needs a number of seconds" };
            // Any value above zero is accepted; there is no upper bound here.
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0f)
              return o with { Error = arg + " expects a positive number of seconds, got '" + raw + "'" };
            o = o with { SmokeSeconds = seconds };
            break;
          }

        case "--smoke-tool":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = arg + " needs a tool name" };
            // Case-insensitive, so "Possess" and "possess" give the same tool.
            if (!Enum.TryParse<MasterTool>(raw, ignoreCase: true, out var tool))
              return o with { Error = arg + " expects possess, spawn, or trap, got '" + raw + "'" };
            o = o with { SmokeTool = tool };
            break;
          }

        case "--smoke-panel":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = arg + " needs a panel name" };
            // Unlike --role, the panel name is neither trimmed nor lowercased.
            if (raw is not ("settings" or "create" or "admission" or "solo" or "friends"))
              return o with { Error = arg + " expects settings, create, admission, solo or friends, got '" + raw + "'" };
            o = o with { SmokePanel = raw };
            break;
          }

        case "--screenshot":
          {
            // The screenshot path is stored as typed; --smoke-shot later needs it to be present.
            if (!TryValue(args, ref i, arg, out var path, out var error))
              return o with { Error = error };
            o = o with { Screenshot = path };
            break;
          }

        case "--rig-override":
          {
            if (!TryValue(args, ref i, arg, out var path, out var error))
              return o with { Error = error };
            // Needs an absolute path ending in .json in any case; GetFullPath then collapses
            // segments, so "/a/b/../r.JSON" is stored as "/a/r.JSON".
            if (!Path.IsPathFullyQualified(path)
                || !string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
              return o with { Error = arg + " expects an absolute JSON path" };
            o = o with { RigOverride = Path.GetFullPath(path) };
            break;
          }

        case "--resolution":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = error };
            // TryResolution applies the bounds given in the message.
            if (!TryResolution(raw, out var width, out var height))
              return o with { Error = arg + " expects at least 1280x720 and no dimension above 16384, got '" + raw + "'" };
            o = o with { WindowWidth = width, WindowHeight = height };
            break;
          }

        case "--fullscreen":
          o = o with { Fullscreen = true };
          break;

        case "--windowed":
          o = o with { Fullscreen = false };
          break;

        case "--language":
          {
            if (!TryValue(args, ref i, arg, out var raw, out var error))
              return o with { Error = arg + " needs en, tr, fr or auto" };
            var language = raw.Trim().ToLowerInvariant();
            // "auto" is let through before GameLanguages.IsSupported is asked about the normalised
            // code.
            if (language != "auto" && !GameLanguages.IsSupported(language))
              return o with { Error = arg + " expects en, tr, fr or auto, got '" + raw + "'" };
            // Auto becomes a null Language with LanguageGiven set, so callers can tell an explicit
            // auto from an absent flag.
            o = o with { Language = language == "auto" ? null : language, LanguageGiven = true };
            break;
          }

        default:
          // Also catches stray values, so "--pot 5 6" fails with unknown option '6'.
          return o with { Error = "unknown option '" + arg + "'" };
      }
    }

    // These checks run only after every flag is read, which is what lets flags appear in any
    // order; the first failing check decides the message.
    if (o.SmokePilot)
    {
      if (o.SmokeSeconds is null || o.Role != "challenger")
        return o with { Error = "--smoke-pilot requires --smoke and --role challenger" };
    }

    if (o.SmokeBow && !o.SmokePilot)
      return o with { Error = "--smoke-bow requires --smoke-pilot" };
    if (o.SmokeSlot is not null && !o.SmokePilot)
      return o with { Error = "--smoke-slot requires --smoke-pilot" };

    // A Master smoke run needs --smoke, the master role and a local match, so any --join refuses
    // it.
    if (o.SmokeMaster && (o.SmokeSeconds is null || o.Role != "master" || o.JoinHost is not null))
      return o with { Error = "--smoke-master requires --smoke and a local match in the Master's seat" };

    if (o.SmokeLeaveSeconds is not null && o.SmokeSeconds is null)
      return o with { Error = "--smoke-leave requires --smoke" };

    // A home-screen smoke run refuses every mode flag, including --seed, --pot and --rig-benchmark
    // through sawScenario and sawLab.
    if (o.SmokeHomeSolo
        && (o.SmokeSeconds is null || sawScenario || sawLab || sawEffectLab
            || o.JoinHost is not null))
      return o with
      {
        Error = "--smoke-home-solo requires --smoke and starts from the home screen: drop the match flags"
      };

    // The shot has to land in a file, so it needs both a timed run and a screenshot path.
    if (o.SmokeShot is not null
        && (o.SmokeSeconds is null || o.Screenshot is null))
      return o with { Error = "--smoke-shot requires --smoke and --screenshot" };

    if (o.SmokeUi is not null && o.SmokeSeconds is null)
      return o with { Error = "--smoke-ui requires --smoke" };

    if (o.SmokePanel is not null && o.SmokeSeconds is null)
      return o with { Error = "--smoke-panel requires --smoke" };

    // Without --smoke, a non-blank SYSADEX_STUDIO_TOKEN in the environment is what permits an
    // override.
    if (o.RigOverride is not null
        && o.SmokeSeconds is null
        && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SYSADEX_STUDIO_TOKEN")))
      return o with
      {
        Error = "--rig-override is allowed only during --smoke or an authenticated Studio launch"
      };

    // sawLab also covers --rig-benchmark, so that flag cannot go with --host-coop either.
    if (o.HostCoop && sawLab)
      return o with { Error = "--host-coop cannot be combined with --rig-lab" };

    // Tested before the rig-lab branch, so "--effect-lab --rig-lab" gets the effect-lab message.
    if (sawEffectLab)
    {
      if (!sawLab && !o.HostCoop && o.JoinHost is null && o.DirectoryHost is null && !sawScenario)
        return o with { Mode = GameMode.EffectLab };
      return o with
      {
        Error = "--effect-lab opens the skill-effect contact sheet on its own; drop the other mode flags"
      };
    }

    if (sawLab)
    {
      if (o.JoinHost is not null || o.DirectoryHost is not null || sawScenario)
        return o with { Error = "--rig-lab opens the animation contact sheet on its own; drop --join, --directory and the local-match flags" };
      // A rig lab or benchmark with --rig-override is refused even when the override itself was
      // allowed above.
      if (o.RigOverride is null)
        return o with { Mode = GameMode.RigLab };
      return o with { Error = "--rig-lab reviews the shipped rig; --rig-override applies to a match" };
    }

    // After this, --host-coop alone reaches the mode-less return below with HostCoop set.
    if (o.HostCoop && (sawScenario || sawLab || o.JoinHost is not null))
      return o with { Error = "--host-coop cannot be combined with a match or rig-lab mode" };

    // Join is chosen before local match, so --join with --seed or --pot starts a Join and keeps
    // those values.
    if (o.JoinHost is not null)
      return o with { Mode = GameMode.Join };

    // With no mode flag the record comes back in the default mode, as for the browser with
    // --directory or with no arguments.
    if (!sawScenario)
      return o;

    return o with { Mode = GameMode.LocalMatch };
  }

  /// <summary>Splits `host:port`. A `:` followed by something is a port claim that must hold.</summary>
  static bool TrySplitHostPort(string target, int defaultPort, out string host, out int port, out string? error)
  {
    // The outputs start as the whole target and the default port, so the early return needs no
    // further work.
    host = target;
    port = defaultPort;
    error = null;
    // LastIndexOf splits at the final colon, and colon <= 0 (no colon, or only a leading one)
    // keeps the whole text as host.
    var colon = target.LastIndexOf(':');
    if (colon <= 0)
      return true;
    var portText = target[(colon + 1)..];
    // Outside 1..65535 is refused, so "lobby:99999" fails and the outputs are left as the whole
    // target and the default port.
    if (!int.TryParse(portText, out var parsed) || parsed is < 1 or > 65535)
    {
      error = "'" + portText + "' is not a TCP port";
      return false;
    }

    host = target[..colon];
    port = parsed;
    return true;
  }

  /// <summary>
  /// Takes the next token as the value unless it starts with "--"; single-dash tokens such as "-5"
  /// or an empty string still count as values.
  /// </summary>
  static bool TryValue(string[] args, ref int index, string flag, out string value, out string? error)
  {
    if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
    {
      // Pre-increment moves the caller's index onto the value, so the loop's own increment steps
      // past it; on failure the index stays put.
      value = args[++index];
      error = null;
      return true;
    }

    value = string.Empty;
    error = flag + " needs a value";
    return false;
  }

  static bool TryResolution(string value, out int width, out int height)
  {
    width = 0;
    height = 0;
    // Finds the first 'x' or 'X', so "1920X1080" works; marker > 0 refuses "x720", and "1280x"
    // fails the second parse.
    var marker = value.IndexOf('x', StringComparison.OrdinalIgnoreCase);
    // Both sides must parse and lie within bounds: width 1280..16384 and height 720..16384, so
    // "1280x720" passes and "1024x768" fails.
    return marker > 0
      && int.TryParse(value[..marker], out width)
      && int.TryParse(value[(marker + 1)..], out height)
      && width is >= 1280 and <= 16384
      && height is >= 720 and <= 16384;
  }
}
