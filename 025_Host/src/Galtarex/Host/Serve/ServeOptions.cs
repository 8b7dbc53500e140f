/*
 * Builds an immutable set of public-room settings from the command-line arguments that follow
 * --serve. Parse starts from values in the loaded config, then walks the arguments and replaces
 * the record with a `with` copy for each recognised flag. Flags that take a value use
 * HostOptions.TryValue and the TryInt, TryLong, TryDouble and TryParseHostPort helpers, which
 * check the value's format and an inclusive range. Parse never throws for bad input. It returns
 * the partly built options with Error set, so callers must check Error before trusting the other
 * fields.
 */
using System.Globalization;
using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// Public Galtarex room settings: listener, scenario/seed/bots, snapshot cadence, shutdown rules,
/// and directory announcement.
/// </summary>
public sealed record ServeOptions
{
    /// <summary>
    /// Parse replaces this default with config.Server.Port before it reads any flag, so 47777 only
    /// applies when the record is built outside Parse.
    /// </summary>
    public int Port { get; init; } = 47777;

    /// <summary>
    /// No flag in Parse sets this, so a parsed record leaves it at its default of false.
    /// </summary>
    public bool LoopbackOnly { get; init; }

    /// <summary>
    /// Challenger admission switches for a public room.
    /// </summary>
    public PublicAdmissionGate? PublicAdmission { get; init; }

    /// <summary>
    /// Public room bootstrap settings. Safe to omit.
    /// </summary>
    public PublicRoomBootstrap? PublicBootstrap { get; init; }

    /// <summary>
    /// Set by <c>--supervised</c> when the room is launched by a supervisor.
    /// </summary>
    public bool Supervised { get; init; }

    public string ScenarioName { get; init; } = "proving-ground";

    /// <summary>
    /// Null means no --seed was given. Unlike the other numeric flags, the text is parsed with
    /// ulong.TryParse's default style and the current culture.
    /// </summary>
    public ulong? Seed { get; init; }

    /// <summary>
    /// --pot accepts 0 through long.MaxValue.
    /// </summary>
    public long Pot { get; init; } = 1000;

    /// <summary>
    /// Parse takes this from config.Server, and --snapshot-every can override it with a value from
    /// 1 to 50.
    /// </summary>
    public int SnapshotIntervalTicks { get; init; } = 2;

    /// <summary>
    /// Parse takes this from config.Server, and --max-clients can override it with a value from 1
    /// to 8.
    /// </summary>
    public int MaxClients { get; init; } = 5;

    /// <summary>How many non-host seats to hold for challengers.</summary>
    public int WaitChallengers { get; init; }

    /// <summary>Delay after the roster is met before the room starts.</summary>
    public double StartDelaySeconds { get; init; } = 3;

    /// <summary>
    /// Like HandshakeTimeoutSeconds and StartDelaySeconds, its flag accepts a finite value from 0
    /// to 3600 seconds.
    /// </summary>
    public double SilenceTimeoutSeconds { get; init; } = 15;

    public double HandshakeTimeoutSeconds { get; init; } = 10;

    /// <summary>
    /// --exit-after-ticks accepts 0 through int.MaxValue.
    /// </summary>
    public int ExitAfterTicks { get; init; }

    /// <summary>
    /// Fill every human seat with a bot. The default is human: a bare <c>--serve</c> waits for an
    /// opponent who actually arrives.
    /// </summary>
    public bool BotsOnly { get; init; }

    /// <summary>
    /// Explicit seat plan for the participants — host, challengers, bots.
    /// </summary>
    public RoomSeatPlan SeatPlan { get; init; } = RoomSeatPlan.Default;

    /// <summary>Wait for the host to start the match manually.</summary>
    public bool ManualStart { get; init; }

    /// <summary>This room's directory identity, sent with every announcement. Needs --announce-to.</summary>
    public string? RoomId { get; init; }

    /// <summary>Shared secret sent with directory announcements. Needs --announce-to.</summary>
    public string? AnnounceToken { get; init; }

    /// <summary>
    /// Set together with AnnouncePort by --announce-to. Parse makes sure it is non-null exactly
    /// when RoomId is non-null.
    /// </summary>
    public string? AnnounceHost { get; init; }

    /// <summary>
    /// Stays 0 when --announce-to is absent. When it is set, TryParseHostPort has already checked
    /// it lies in 1..65535.
    /// </summary>
    public int AnnouncePort { get; init; }

    /// <summary>
    /// Parse takes this from config.Telemetry, and no flag overrides it.
    /// </summary>
    public double HeartbeatSeconds { get; init; } = 10;

    public bool Verbose { get; init; }

    /// <summary>
    /// When non-null, parsing stopped at the failing flag, and the other fields reflect only the
    /// flags read before it.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Reads args from firstIndex to the end. A repeated flag overwrites the earlier value, so
    /// `--port 1 --port 2` yields 2.
    /// </summary>
    public static ServeOptions Parse(string[] args, int firstIndex, GaltarexConfig config)
    {
        // Config values go in first so that any flag given afterwards takes precedence over them.
        var options = new ServeOptions
        {
            Port = config.Server.Port,
            SnapshotIntervalTicks = config.Server.SnapshotIntervalTicks,
            MaxClients = config.Server.MaxClients,
            HeartbeatSeconds = config.Telemetry.HeartbeatSeconds
        };

        for (var i = firstIndex; i < args.Length; i++)
        {
            var flag = args[i];
            switch (flag)
            {
                case "--supervised":
                    options = options with { Supervised = true };
                    break;
                case "--port":
                    // The listener port accepts 0, while an announce target's port must be at
                    // least 1.
                    if (!TryInt(args, ref i, flag, 0, 65535, out var port, out var error))
                        return options with { Error = error };
                    options = options with { Port = port };
                    break;
                case "--scenario":
                    if (!HostOptions.TryValue(args, ref i, flag, out var scenario, out error))
                        return options with { Error = error };
                    options = options with { ScenarioName = scenario };
                    break;
                case "--seed":
                {
                    if (!HostOptions.TryValue(args, ref i, flag, out var text, out error))
                        return options with { Error = error };
                    // A negative or fractional seed, such as "-1" or "1.5", fails here and is
                    // reported with the raw text.
                    if (!ulong.TryParse(text, out var seed))
                        return options with { Error = flag + " expects a whole number, got '" + text + "'" };
                    options = options with { Seed = seed };
                    break;
                }
                case "--pot":
                    if (!TryLong(args, ref i, flag, 0, long.MaxValue, out var pot, out error))
                        return options with { Error = error };
                    options = options with { Pot = pot };
                    break;
                case "--snapshot-every":
                    if (!TryInt(args, ref i, flag, 1, 50, out var snapshotTicks, out error))
                        return options with { Error = error };
                    options = options with { SnapshotIntervalTicks = snapshotTicks };
                    break;
                case "--max-clients":
                    if (!TryInt(args, ref i, flag, 1, 8, out var maxClients, out error))
                        return options with { Error = error };
                    options = options with { MaxClients = maxClients };
                    break;
                case "--wait-challengers":
                    if (!TryInt(args, ref i, flag, 0, 4, out var wait, out error))
                        return options with { Error = error };
                    options = options with { WaitChallengers = wait };
                    break;
                case "--start-delay":
                    if (!TryDouble(args, ref i, flag, 0, 3600, out var startDelay, out error))
                        return options with { Error = error };
                    options = options with { StartDelaySeconds = startDelay };
                    break;
                case "--silence-timeout":
                    if (!TryDouble(args, ref i, flag, 0, 3600, out var silence, out error))
                        return options with { Error = error };
                    options = options with { SilenceTimeoutSeconds = silence };
                    break;
                case "--handshake-timeout":
                    if (!TryDouble(args, ref i, flag, 0, 3600, out var handshake, out error))
                        return options with { Error = error };
                    options = options with { HandshakeTimeoutSeconds = handshake };
                    break;
                case "--exit-after-ticks":
                    if (!TryInt(args, ref i, flag, 0, int.MaxValue, out var exitTicks, out error))
                        return options with { Error = error };
                    options = options with { ExitAfterTicks = exitTicks };
                    break;
                case "--bots-only":
                    options = options with { BotsOnly = true };
                    break;
                case "--seats":
                    if (!HostOptions.TryValue(args, ref i, flag, out var seats, out error))
                        return options with { Error = error };
                    // The seat plan's own message is prefixed with the flag name, for example
                    // "--seats: " followed by planError.
                    if (!RoomSeatPlan.TryParse(seats, out var plan, out var planError))
                        return options with { Error = flag + ": " + planError };
                    options = options with { SeatPlan = plan };
                    break;
                case "--manual-start":
                    options = options with { ManualStart = true };
                    break;
                case "--room-id":
                    if (!HostOptions.TryValue(args, ref i, flag, out var roomId, out error))
                        return options with { Error = error };
                    options = options with { RoomId = roomId };
                    break;
                case "--announce-token":
                    if (!HostOptions.TryValue(args, ref i, flag, out var announceToken, out error))
                        return options with { Error = error };
                    options = options with { AnnounceToken = announceToken };
                    break;
                case "--announce-to":
                {
                    if (!HostOptions.TryValue(args, ref i, flag, out var text, out error))
                        return options with { Error = error };
                    // The message from TryParseHostPort already quotes the text, so only the flag
                    // name is added in front of it.
                    if (!TryParseHostPort(text, out var aHost, out var aPort, out var hostError))
                        return options with { Error = flag + " " + hostError };
                    options = options with { AnnounceHost = aHost, AnnouncePort = aPort };
                    break;
                }
                case "--verbose":
                    options = options with { Verbose = true };
                    break;
                default:
                    // Any argument that is not a known flag ends parsing, including a stray value
                    // left over after a flag that takes none.
                    return options with { Error = "unknown option '" + flag + "' after --serve" };
            }
        }

        // Both must be present or both absent. `--room-id abc` without --announce-to fails here,
        // and so does --announce-to without --room-id.
        if ((options.RoomId is null) != (options.AnnounceHost is null))
            return options with
            {
                Error = "--room-id and --announce-to belong together — pass both or neither"
            };

        // This runs after the pairing check, so a token is rejected only when no announce target
        // was given at all.
        if (options.AnnounceToken is not null && options.AnnounceHost is null)
            return options with
            {
                Error = "--announce-token needs --announce-to; there is nobody to announce to"
            };

        return options;
    }

    /// <summary>
    /// Splits text at its last colon into a host and a port from 1 to 65535. On failure, host stays
    /// empty and port is left at 0 or at whatever int.TryParse wrote.
    /// </summary>
    private static bool TryParseHostPort(string text, out string host, out int port, out string? error)
    {
        host = string.Empty;
        port = 0;
        // The split uses the last colon, so a host that itself contains colons keeps every part
        // except the final segment. For example, "lobby:9000" gives host "lobby" and port 9000.
        var colon = text.LastIndexOf(':');
        // A missing colon (-1), a leading colon as in ":9000" (an empty host), and a trailing
        // colon as in "lobby:" (an empty port) are all rejected.
        if (colon <= 0 || colon == text.Length - 1)
        {
            error = "expects host:port, got '" + text + "'";
            return false;
        }

        // NumberStyles.Integer allows a sign, so "lobby:-5" parses and is then rejected by the
        // range check, and so is "lobby:0".
        if (!int.TryParse(text[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ||
            port is <= 0 or > 65535)
        {
            error = "expects a port 1..65535, got '" + text + "'";
            return false;
        }

        host = text[..colon];
        error = null;
        return true;
    }

    /// <summary>
    /// Also used outside this type. The loop index is passed by reference to HostOptions.TryValue,
    /// and the error text comes from TryValue when no value is available.
    /// </summary>
    internal static bool TryInt(
        string[] args,
        ref int index,
        string flag,
        int min,
        int max,
        out int value,
        out string error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out var text, out error))
            return false;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = flag + " expects a whole number, got '" + text + "'";
            return false;
        }
        // Both bounds are inclusive. `--max-clients 9` gives "--max-clients must be 1..8, got 9".
        if (value < min || value > max)
        {
            error = $"{flag} must be {min}..{max}, got {value}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Does the same as TryInt for 64-bit values. Parse uses it only for --pot.
    /// </summary>
    private static bool TryLong(
        string[] args,
        ref int index,
        string flag,
        long min,
        long max,
        out long value,
        out string error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out var text, out error))
            return false;
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            error = flag + " expects a whole number, got '" + text + "'";
            return false;
        }
        if (value < min || value > max)
        {
            error = $"{flag} must be {min}..{max}, got {value}";
            return false;
        }

        return true;
    }

    internal static bool TryDouble(
        string[] args,
        ref int index,
        string flag,
        double min,
        double max,
        out double value,
        out string error)
    {
        value = 0;
        if (!HostOptions.TryValue(args, ref index, flag, out var text, out error))
            return false;
        // double.TryParse accepts "NaN" and "Infinity". NaN would pass the range check because
        // every comparison with NaN is false, so IsFinite turns both into a format error.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            !double.IsFinite(value))
        {
            error = flag + " expects a number, got '" + text + "'";
            return false;
        }
        // Both bounds are inclusive. `--start-delay 3600` passes, and 3600.5 fails.
        if (value < min || value > max)
        {
            // The message echoes the caller's original text rather than the parsed double, so
            // "1e5" is reported as typed.
            error = $"{flag} must be {min}..{max}, got {text}";
            return false;
        }

        return true;
    }
}
