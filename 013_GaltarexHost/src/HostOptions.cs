/*
 * Turns the process's argument array into one immutable HostOptions record holding a mode, a
 * scenario name and numeric settings, and reports parse failures through Error instead of
 * throwing. Parse works in two passes: first it scans for help or version flags anywhere in the
 * array, then it walks the arguments left to right, rebuilding the record with a with-expression
 * for each flag. The serve and battlefield modes stop parsing early and record where their
 * remaining arguments begin. TryValue is the shared step that takes the value following a flag.
 */
namespace Galtarex.Host;

using System.Globalization;
using System.Reflection;

/// <summary>
///     Command-line options of the host process.
/// </summary>
public sealed record HostOptions
{
    public const string DefaultScenario = "proving-ground";
    private const int MatchTickRate = 50;

    public HostMode Mode { get; init; }
    public string? Error { get; init; }
    public int Ticks { get; init; } = 500;
    public ulong Seed { get; init; } = 42;
    public string ScenarioName { get; init; } = DefaultScenario;
    public string? WorkerManifest { get; init; }
    public string? EvidenceDirectory { get; init; }
    public int MaxTicks { get; init; } = 30000;
    public long Pot { get; init; } = 1000;
    public bool Verbose { get; init; }
    /// <summary>
    /// Index of the first argument after --serve or --battlefield, so other code can parse the
    /// rest; it stays 0 in every other mode.
    /// </summary>
    public int ServeArgsFrom { get; init; }

    /// <summary>
    /// Prefers the assembly's informational version, falls back to its numeric version, and uses
    /// "unknown" when neither is present.
    /// </summary>
    public static string VersionLine =>
        "Galtarex.Host " +
        (typeof(HostOptions).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(HostOptions).Assembly.GetName().Version?.ToString() ?? "unknown");

    public static IReadOnlyList<string> Usage { get; } =
    [
        "Usage: Galtarex.Host --smoke [ticks] [--seed <n>]",
        "       Galtarex.Host --run [<scenario>] [--seed <n>] [--max-ticks <n>] [--pot <n>] [--verbose]",
        "       Galtarex.Host --serve [--port <n>] [--scenario <s>] [--seed <n>] [--pot <n>]",
        "                       [--seats <plan>] [--manual-start] [--snapshot-every <n>]",
        "                       [--wait-challengers <n>] [--start-delay <s>]",
        "                       [--handshake-timeout <s>] [--silence-timeout <s>]",
        "                       [--exit-after-ticks <n>] [--bots-only] [--verbose]",
        "                       [--room-id <s> --announce-to <host:port>]",
        "       Galtarex.Host --battlefield [--port <n>] [--max-rooms <n>] [--room-linger <s>]",
        "                       [--handshake-timeout <s>] [--exit-after-ticks <n>] [--verbose]",
        "       Galtarex.Host --list-scenarios",
        "       Galtarex.Host --validate <scenario>",
        "       Galtarex.Host --help | --version",
    ];

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        // This pass runs before anything else, so help or version wins wherever it appears. For
        // example, "--bogus --help" yields Help rather than an unknown-option error.
        foreach (var arg in args)
        {
            if (arg is "--help" or "-h" or "-?")
                return options with { Mode = HostMode.Help };
            if (arg == "--version")
                return options with { Mode = HostMode.Version };
        }

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Flags apply in order, so a later flag overwrites an earlier one. For example, "--run
            // a --scenario b" ends with ScenarioName b, and a later mode flag replaces an earlier
            // mode.
            switch (arg)
            {
                case "--smoke":
                    options = options with { Mode = HostMode.Smoke };
                    // The tick count is optional and is consumed only if it parses as an int.
                    // "--smoke 200" sets Ticks to 200, "--smoke --seed 7" keeps the default 500,
                    // and "--smoke 0" is an error.
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out var ticks))
                    {
                        if (ticks < 1)
                            return options with { Error = $"{arg} expects a positive tick count, got '{args[i + 1]}'" };
                        options = options with { Ticks = ticks };
                        i++;
                    }
                    break;

                case "--run":
                    options = options with { Mode = HostMode.Run };
                    // The scenario is optional: the next argument is taken only if it does not
                    // start with "--"; otherwise the default scenario remains.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        options = options with { ScenarioName = args[++i] };
                    break;

                case "--serve":
                    // Returns at once, leaving every later argument unread here; the caller
                    // continues from ServeArgsFrom.
                    return options with { Mode = HostMode.Serve, ServeArgsFrom = i + 1 };

                case "--battlefield":
                    return options with { Mode = HostMode.Battlefield, ServeArgsFrom = i + 1 };

                case "--worker":
                {
                    if (!TryValue(args, ref i, arg, out var manifest, out var error))
                        return options with { Error = error };
                    // The manifest must be the final argument, so "--worker m.json --verbose" is
                    // rejected.
                    if (i != args.Length - 1)
                        return options with { Error = "--worker accepts exactly one environment manifest" };
                    return options with { Mode = HostMode.PublicWorker, ScenarioName = manifest };
                }

                case "--certify":
                    // Requires exactly three values and nothing after them. With "--seed 5
                    // --certify s w e" the flag sits at index 2 of 6, and 6 - 2 = 4 passes. Each
                    // value must be non-blank and must not start with "--". Settings parsed before
                    // the flag, such as the seed, carry over into the result.
                    if (args.Length - i != 4 ||
                        args.Skip(i + 1).Any(value =>
                            string.IsNullOrWhiteSpace(value) || value.StartsWith("--", StringComparison.Ordinal)))
                        return options with
                        {
                            Error = "--certify requires a scenario, worker manifest and new evidence directory"
                        };
                    return options with
                    {
                        Mode = HostMode.CertifyScenario,
                        ScenarioName = args[i + 1],
                        WorkerManifest = args[i + 2],
                        EvidenceDirectory = args[i + 3]
                    };

                case "--list-scenarios":
                    options = options with { Mode = HostMode.ListScenarios };
                    break;

                case "--validate":
                    options = options with { Mode = HostMode.Validate };
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        options = options with { ScenarioName = args[++i] };
                    else
                        return options with { Error = "--validate needs a scenario name" };
                    break;

                case "--scenario":
                {
                    if (!TryValue(args, ref i, arg, out var scenario, out var error))
                        return options with { Error = error };
                    options = options with { ScenarioName = scenario };
                    break;
                }

                case "--seed":
                {
                    if (!TryValue(args, ref i, arg, out var value, out var error))
                        return options with { Error = error };
                    // TryValue accepts "-1" because it has no "--" prefix, but ulong parsing then
                    // fails on it, so a negative seed ends in this error.
                    if (!ulong.TryParse(value, out var seed))
                        return options with { Error = $"{arg} expects a whole number, got '{value}'" };
                    options = options with { Seed = seed };
                    break;
                }

                case "--max-ticks":
                {
                    if (!TryValue(args, ref i, arg, out var value, out var error))
                        return options with { Error = error };
                    // Parsing uses the invariant culture, and 0 or negative values are rejected.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxTicks) ||
                        maxTicks < 1)
                        return options with { Error = $"{arg} expects a positive whole number, got '{value}'" };
                    options = options with { MaxTicks = maxTicks };
                    break;
                }

                case "--pot":
                {
                    if (!TryValue(args, ref i, arg, out var value, out var error))
                        return options with { Error = error };
                    // Unlike max ticks, a pot of 0 is allowed; only negative values fail.
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pot) ||
                        pot < 0)
                        return options with { Error = $"{arg} expects a non-negative whole number, got '{value}'" };
                    options = options with { Pot = pot };
                    break;
                }

                case "--verbose":
                    options = options with { Verbose = true };
                    break;

                // Any unrecognised token ends parsing, including a stray value left behind by a
                // flag whose optional value was not consumed.
                default:
                    return options with { Error = $"unknown option '{arg}'" };
            }
        }

        // If no mode flag was given, Mode keeps its default value and the numeric defaults stay in
        // place.
        return options;
    }

    /// <summary>
    /// Advances index past the value only on success. A next argument beginning with "--" counts as
    /// missing, so "--scenario --verbose" fails, while a single-dash value such as "-5" is
    /// accepted.
    /// </summary>
    internal static bool TryValue(string[] args, ref int index, string flag, out string value, out string? error)
    {
        if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            value = args[++index];
            error = null;
            return true;
        }

        value = string.Empty;
        error = flag + " needs a value";
        return false;
    }
}
