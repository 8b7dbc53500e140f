/*
 * Parses the arguments that follow --battlefield into an immutable options record. It starts from
 * a record whose Port comes from the server config, then folds each recognised flag into a fresh
 * copy with `with`. Numeric flags are range-checked through the ServeOptions helpers. The first
 * bad value or unknown argument ends parsing and returns the options gathered so far with Error
 * set, so Error is the only sign of failure.
 */
using System.Net;
using Galtarex.Contracts;
using Galtarex.Host.Serve;

namespace Galtarex.Host.Battlefield;

/// <summary>
/// The <c>--battlefield</c> mode's own options. Any option not listed here is
/// rejected rather than silently ignored.
/// </summary>
public sealed record BattlefieldOptions
{
    /// <summary>
    /// The default listens on every IPv4 interface; --bind replaces it with the parsed address's
    /// own text, not the raw argument.
    /// </summary>
    public string BindAddress { get; init; } = "0.0.0.0";
    public bool ParentStdin { get; init; }
    /// <summary>
    /// Parse replaces this with the configured battlefield port. This default only applies when the
    /// record is built directly.
    /// </summary>
    public int Port { get; init; } = GaltarexServerConfig.DefaultBattlefieldPort;
    public bool ManagedOnly { get; init; }
    public int MaxRooms { get; init; } = 8;
    public double RoomLingerSeconds { get; init; } = 30d;
    public double HandshakeTimeoutSeconds { get; init; } = 10d;
    public int ExitAfterTicks { get; init; }
    public bool Verbose { get; init; }
    /// <summary>
    /// Null on success; otherwise holds the first failure message, and later arguments are left
    /// unread.
    /// </summary>
    public string? Error { get; init; }

    /// <param name="args">The full arg array.</param>
    /// <param name="firstIndex">The first argument after <c>--battlefield</c>.</param>
    public static BattlefieldOptions Parse(string[] args, int firstIndex, GaltarexConfig config)
    {
        // Seeding Port here means a run without --port uses the configured battlefield port, not
        // the property default.
        var options = new BattlefieldOptions { Port = config.Server.BattlefieldPort };
        var index = firstIndex;

        while (index < args.Length)
        {
            var argument = args[index];

            switch (argument)
            {
                case "--parent-stdin":
                    options = options with { ParentStdin = true };
                    break;

                case "--bind":
                    // The length check short-circuits before ++index, so a trailing --bind with no
                    // value reports an error instead of reading past the array.
                    if (index + 1 >= args.Length || !IPAddress.TryParse(args[++index], out IPAddress? bindAddress))
                    {
                        return options with { Error = "--bind needs an IP address" };
                    }

                    options = options with { BindAddress = bindAddress.ToString() };
                    break;

                case "--port":
                    // The index goes by ref, so the helper's reading of the value moves the shared
                    // index along, as --bind's ++index does.
                    if (!ServeOptions.TryInt(args, ref index, argument, 0, 65535, out int port, out string? portError))
                    {
                        return options with { Error = portError };
                    }

                    options = options with { Port = port };
                    break;

                // Bounds 1 and 64 go to the helper, so zero rooms is rejected.
                case "--max-rooms":
                    if (!ServeOptions.TryInt(args, ref index, argument, 1, 64, out int maxRooms, out string? maxRoomsError))
                    {
                        return options with { Error = maxRoomsError };
                    }

                    options = options with { MaxRooms = maxRooms };
                    break;

                case "--room-linger":
                    if (!ServeOptions.TryDouble(args, ref index, argument, 0d, 3600d, out double linger, out string? lingerError))
                    {
                        return options with { Error = lingerError };
                    }

                    options = options with { RoomLingerSeconds = linger };
                    break;

                case "--handshake-timeout":
                    if (!ServeOptions.TryDouble(args, ref index, argument, 0d, 3600d, out double timeout, out string? timeoutError))
                    {
                        return options with { Error = timeoutError };
                    }

                    options = options with { HandshakeTimeoutSeconds = timeout };
                    break;

                case "--exit-after-ticks":
                    if (!ServeOptions.TryInt(args, ref index, argument, 0, int.MaxValue, out int exitAfter, out string? exitError))
                    {
                        return options with { Error = exitError };
                    }

                    options = options with { ExitAfterTicks = exitAfter };
                    break;

                case "--verbose":
                    options = options with { Verbose = true };
                    break;

                // Any flag not matched above, including one meant for another mode, fails the
                // whole parse.
                default:
                    return options with { Error = $"unknown option '{argument}' after --battlefield" };
            }

            // This steps past the flag itself; value flags have already moved index onto their
            // value, so the next pass reads the following flag.
            index++;
        }

        return options;
    }
}
