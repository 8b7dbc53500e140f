/*
 * Turns the command-line arguments after --serve into one immutable ServeOptions value. Parse
 * starts from defaults taken partly from GaltarexConfig, then walks the remaining arguments. Each
 * flag replaces one or two properties through a `with` copy, and later flags override earlier
 * ones. The TryInt, TryLong, TryDouble and TryParseHostPort helpers read and range-check flag
 * values. Nothing is thrown: the first problem found stops parsing and comes back in Error, so
 * callers must check Error before using any other property.
 */
using System.Globalization;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// Options for running as a listening host, parsed from the arguments that follow <c>--serve</c>.
/// </summary>
public sealed record ServeOptions
{
    /// <summary>
    /// This initializer only applies to a ServeOptions built directly; Parse overwrites it with
    /// config.Server.Port.
    /// </summary>
    public int Port { get; init; } = GaltarexServerConfig.DefaultPort;
    public bool LoopbackOnly { get; init; }

    /// <summary>
    /// Parse never assigns this, so after Parse it keeps its default value unless a caller sets it
    /// with its own `with` copy.
    /// </summary>
    public PublicAdmissionGate PublicAdmission { get; init; }

    public PublicRoomBootstrap PublicBootstrap { get; init; }

    /// <summary><c>--supervised</c>: a supervisor owns this process.</summary>
    public bool Supervised { get; init; }

    /// <summary><c>--lan-owned</c>.</summary>
    public bool LanOwned { get; init; }

    public LanRoomBootstrap LanBootstrap { get; init; }

    /// <summary>
    /// Parse has no flag for this timeout, so it always stays at 60 seconds unless a caller changes
    /// it.
    /// </summary>
    public double LanOwnerJoinTimeoutSeconds { get; init; } = 60.0;

    public string ScenarioName { get; init; } = "proving-ground";
    /// <summary>
    /// Null means no --seed was given; any ulong value, including 0, counts as a real seed.
    /// </summary>
    public ulong? Seed { get; init; }
    public long Pot { get; init; } = 1000;
    public int SnapshotIntervalTicks { get; init; } = 2;

    /// <summary>Host slots, 1..8.</summary>
    public int MaxClients { get; init; } = 5;

    /// <summary>0 = bots fill immediately.</summary>
    public int WaitChallengers { get; init; } = 0;

    /// <summary>
    /// Delay between the effective start boundary and the tick anyone simulates.
    /// </summary>
    public double StartDelaySeconds { get; init; } = 3.0;
    /// <summary>
    /// Set by --silence-timeout, which accepts 0..3600 seconds.
    /// </summary>
    public double SilenceTimeoutSeconds { get; init; } = 15.0;
    public double HandshakeTimeoutSeconds { get; init; } = 10.0;
    /// <summary>
    /// Set by --exit-after-ticks, which accepts 0..int.MaxValue.
    /// </summary>
    public int ExitAfterTicks { get; init; } = 0;
    public bool BotsOnly { get; init; }

    /// <summary><c>--seats</c>, parsed (<see cref="RoomSeatPlan"/>).</summary>
    public RoomSeatPlan SeatPlan { get; init; }

    /// <summary><c>--manual-start</c>.</summary>
    public bool ManualStart { get; init; }

    /// <summary>
    /// <c>--room-id</c>, <c>--announce-token</c>, <c>--announce-to</c>. <c>--room-id</c> and
    /// <c>--announce-to</c> go together; <c>--announce-token</c> is optional but needs
    /// <c>--announce-to</c>.
    /// </summary>
    public string? RoomId { get; init; }
    /// <summary>
    /// Only valid alongside AnnounceHost; Parse rejects a token with no --announce-to.
    /// </summary>
    public string? AnnounceToken { get; init; }
    /// <summary>
    /// AnnounceHost and AnnouncePort are always set together from one host:port value, and
    /// AnnounceHost is null exactly when RoomId is null in a result without Error.
    /// </summary>
    public string? AnnounceHost { get; init; }
    public int AnnouncePort { get; init; }
    public double HeartbeatSeconds { get; init; } = 10.0;

    public bool Verbose { get; init; }

    /// <summary>
    /// Null on success. When set, the other properties hold everything parsed before the failing
    /// argument, not a usable configuration.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// firstIndex is the position of the first argument after --serve. Arguments before it are
    /// never looked at.
    /// </summary>
    public static ServeOptions Parse(string[] args, int firstIndex, GaltarexConfig config)
    {
        // Four defaults come from config and the rest from the property initializers. Config
        // values are not range-checked here; only flag values are.
        ServeOptions options = new()
        {
            Port = config.Server.Port,
            SnapshotIntervalTicks = config.Server.SnapshotIntervalTicks,
            MaxClients = config.Server.MaxClients,
            HeartbeatSeconds = config.Telemetry.HeartbeatSeconds,
        };

        // plan and seatsError live outside the loop and are filled by RoomSeatPlan.TryParse; a
        // repeated --seats overwrites both.
        RoomSeatPlan plan = default;
        string? seatsError = null;

        // index advances by one per flag. Value-taking flags pass index by ref, so the helper can
        // move it onto the value it consumes and the loop's increment then steps past that value.
        for (int index = firstIndex; index < args.Length; index++)
        {
            string arg = args[index];
            // Matching is exact and case-sensitive. Switch flags such as --supervised take no
            // value, and a flag given twice simply has its last value win.
            switch (arg)
            {
                case "--supervised":
                    options = options with { Supervised = true };
                    break;

                case "--lan-owned":
                    options = options with { LanOwned = true };
                    break;

                case "--port":
                    // 0 is accepted for --port here, unlike the announce port, which must be
                    // 1..65535.
                    if (!TryInt(args, ref index, arg, 0, 65535, out int port, out string? portError))
                        return options with { Error = portError };
                    options = options with { Port = port };
                    break;

                case "--scenario":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? scenario, out string? scenarioError))
                        return options with { Error = scenarioError };
                    options = options with { ScenarioName = scenario! };
                    break;

                case "--seed":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? seedText, out string? seedError))
                        return options with { Error = seedError };
                    // A negative number, a fraction or a value above ulong.MaxValue all fail here
                    // and produce the "whole number" error.
                    if (!ulong.TryParse(seedText, out ulong seed))
                        return options with { Error = arg + " expects a whole number, got '" + seedText + "'" };
                    options = options with { Seed = seed };
                    break;

                case "--pot":
                    // Pot accepts 0 up to long.MaxValue, so only negatives and overflowing text
                    // are rejected.
                    if (!TryLong(args, ref index, arg, 0, long.MaxValue, out long pot, out string? potError))
                        return options with { Error = potError };
                    options = options with { Pot = pot };
                    break;

                case "--snapshot-every":
                    if (!TryInt(args, ref index, arg, 1, 50, out int snapshot, out string? snapshotError))
                        return options with { Error = snapshotError };
                    options = options with { SnapshotIntervalTicks = snapshot };
                    break;

                case "--max-clients":
                    if (!TryInt(args, ref index, arg, 1, 8, out int clients,
                            out string? clientsError))
                        return options with { Error = clientsError };
                    options = options with { MaxClients = clients };
                    break;

                case "--wait-challengers":
                    // --wait-challengers accepts 0..4; the 0 default is kept when the flag is
                    // absent.
                    if (!TryInt(args, ref index, arg, 0, 4, out int wait, out string? waitError))
                        return options with { Error = waitError };
                    options = options with { WaitChallengers = wait };
                    break;

                case "--start-delay":
                    if (!TryDouble(args, ref index, arg, 0, 3600, out double delay, out string? delayError))
                        return options with { Error = delayError };
                    options = options with { StartDelaySeconds = delay };
                    break;

                case "--silence-timeout":
                    if (!TryDouble(args, ref index, arg, 0, 3600, out double silence, out string? silenceError))
                        return options with { Error = silenceError };
                    options = options with { SilenceTimeoutSeconds = silence };
                    break;

                case "--handshake-timeout":
                    if (!TryDouble(args, ref index, arg, 0, 3600, out double handshake, out string? handshakeError))
                        return options with { Error = handshakeError };
                    options = options with { HandshakeTimeoutSeconds = handshake };
                    break;

                case "--exit-after-ticks":
                    if (!TryInt(args, ref index, arg, 0, int.MaxValue, out int exitAfter, out string? exitError))
                        return options with { Error = exitError };
                    options = options with { ExitAfterTicks = exitAfter };
                    break;

                case "--bots-only":
                    options = options with { BotsOnly = true };
                    break;

                case "--seats":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? seatsText, out string? seatsArgError))
                        return options with { Error = seatsArgError };
                    // The parse error is prefixed with the flag, for example "--seats: " followed
                    // by whatever RoomSeatPlan.TryParse reported.
                    if (!RoomSeatPlan.TryParse(seatsText!, out plan, out seatsError))
                        return options with { Error = arg + ": " + seatsError };
                    options = options with { SeatPlan = plan };
                    break;

                case "--manual-start":
                    options = options with { ManualStart = true };
                    break;

                case "--room-id":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? roomId, out string? roomIdError))
                        return options with { Error = roomIdError };
                    options = options with { RoomId = roomId };
                    break;

                case "--announce-token":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? token, out string? tokenError))
                        return options with { Error = tokenError };
                    options = options with { AnnounceToken = token };
                    break;

                case "--announce-to":
                    if (!HostOptions.TryValue(args, ref index, arg, out string? target, out string? targetError))
                        return options with { Error = targetError };
                    // The helper's message starts with "expects", so the final text reads like
                    // "--announce-to expects host:port, got '...'".
                    if (!TryParseHostPort(target!, out string? host, out int announcePort, out string? hostError))
                        return options with { Error = arg + " " + hostError };
                    options = options with { AnnounceHost = host, AnnouncePort = announcePort };
                    break;

                case "--verbose":
                    options = options with { Verbose = true };
                    break;

                default:
                    // Any argument that is not a listed flag, including a stray value, ends
                    // parsing with this error.
                    return options with { Error = "unknown option '" + arg + "' after --serve" };
            }
        }

        // Comparing the two null checks acts as an exclusive-or. It fails when exactly one of
        // --room-id and --announce-to was given, and passes for both or neither.
        if ((options.RoomId is null) != (options.AnnounceHost is null))
        {
            return options with
            {
                Error = "--room-id and --announce-to belong together — pass both or neither",
            };
        }

        // A token announced to nobody is a mistake, not a warning.
        if (options.AnnounceToken is not null && options.AnnounceHost is null)
        {
            return options with
            {
                Error = "--announce-token needs --announce-to; there is nobody to announce to",
            };
        }

        // Reaching here means every flag parsed and both pairing rules hold, so Error is null.
        return options;
    }

    /// <summary>
    /// Splits at the last colon, so "relay.local:7000" gives host "relay.local" and port 7000, and
    /// any earlier colons stay in the host part.
    /// </summary>
    private static bool TryParseHostPort(string text, out string host, out int port, out string? error)
    {
        host = string.Empty;
        port = 0;

        int colon = text.LastIndexOf(':');
        // colon is -1 when there is no colon and 0 for ":7000", which has an empty host. The
        // second test rejects "host:" with nothing after the colon.
        if (colon <= 0 || colon == text.Length - 1)
        {
            error = "expects host:port, got '" + text + "'";
            return false;
        }

        // Parsing uses the invariant culture, and the port must be 1..65535, so "h:0" and
        // "h:70000" both fail with the same message.
        if (!int.TryParse(text[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ||
            port is < 1 or > 65535)
        {
            error = "expects a port 1..65535, got '" + text + "'";
            return false;
        }

        // host and port are only meaningful when true is returned; on failure they stay at empty
        // string and 0.
        host = text[..colon];
        error = null;
        return true;
    }

    /// <summary>
    /// Shared by the int-valued flags. value is zeroed first so it is always assigned, and a
    /// missing-value error from HostOptions.TryValue is passed through unchanged. For example,
    /// "--max-clients 9" with bounds 1..8 yields "--max-clients must be 1..8, got 9".
    /// </summary>
    internal static bool TryInt(string[] args, ref int index, string flag, int min, int max,
                                out int value, out string? error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out string? text, out error))
            return false;

        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = flag + " expects a whole number, got '" + text + "'";
            return false;
        }

        if (value < min || value > max)
        {
            error = flag + " must be " + min + ".." + max + ", got " + value;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same steps as TryInt but with long, so values beyond int range such as a large --pot are
    /// accepted.
    /// </summary>
    private static bool TryLong(string[] args, ref int index, string flag, long min, long max,
                                out long value, out string? error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out string? text, out error))
            return false;

        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = flag + " expects a whole number, got '" + text + "'";
            return false;
        }

        if (value < min || value > max)
        {
            error = flag + " must be " + min + ".." + max + ", got " + value;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Used for second-valued flags. The float style accepts forms like "2.5" or "1e3" with a dot
    /// as decimal separator whatever the machine culture.
    /// </summary>
    internal static bool TryDouble(string[] args, ref int index, string flag, double min, double max,
                                   out double value, out string? error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out string? text, out error))
            return false;

        // The invariant float parse also accepts "NaN" and "Infinity", so the IsFinite check is
        // what turns those into a parse error.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            !double.IsFinite(value))
        {
            error = flag + " expects a number, got '" + text + "'";
            return false;
        }

        if (value < min || value > max)
        {
            // The message echoes the text as typed rather than the parsed number, so
            // "--start-delay 1e4" reports "got 1e4" instead of 10000.
            error = flag + " must be " + min + ".." + max + ", got " + text;
            return false;
        }

        return true;
    }
}
