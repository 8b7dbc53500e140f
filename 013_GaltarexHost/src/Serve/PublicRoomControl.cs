/*
 * Reads a bootstrap JSON line from the supervisor and checks it against the local scenario file,
 * room id and build identity, then returns serve options for a loopback, manually started public
 * room. RunAsync then reads further JSON command lines and passes start, prepare and import
 * requests to the MatchServer until stop, end of input, shutdown or a handled error. Whatever ends
 * the loop, the shutdown source is cancelled. Both methods read through ReadLineAsync, which caps
 * line length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Host.Serve;

/// <summary>One bounded raw-reader command; no Assembly, Module or generic MessagePack framing.</summary>
public sealed record PublicRoomCommand(
    string Verb,
    IReadOnlyList<Guid> FundedHumanSeats,
    long FundedPot = 0)
{
    /// <summary>
    /// Read only for the "import" verb; an import command without it is treated as unknown and ends
    /// the control loop.
    /// </summary>
    public PublicAvatarImportRequest? Import { get; init; }
}

/// <summary>
/// Code holds the short refusal reason, such as "ScenarioIdentityMismatch", so callers need not
/// parse the message.
/// </summary>
public sealed class PublicBootstrapRefusal : InvalidOperationException
{
    public string Code { get; }

    public PublicBootstrapRefusal(string code) : base("Public room bootstrap refused: " + code) => Code = code;
}

public static class PublicRoomControl
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for both bootstrap
    /// and commands.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Counts characters before the newline: 16384 characters plus '\n' are accepted, and a 16385th
    /// character throws.
    /// </summary>
    private const int MaximumLineChars = 16 * 1024;
    public static async Task<ServeOptions> BootstrapAsync(
        ServeOptions options,
        TextReader input,
        CancellationToken cancellationToken)
    {
        // Null here means the pipe ended before any character arrived; a partial line throws
        // IOException inside ReadLineAsync instead.
        string line = await ReadLineAsync(input, cancellationToken)
                      ?? throw new PublicBootstrapRefusal("ParentPipeClosed");
        PublicRoomBootstrap bootstrap = JsonSerializer.Deserialize<PublicRoomBootstrap>(line, Json)
                                        ?? throw new PublicBootstrapRefusal("BootstrapMissing");
        GaltarexLoadoutPolicyBinding? policy = bootstrap.LoadoutPolicy;
        // The loadout policy is optional, but when present it must pass ValidPolicy and come with
        // a non-empty child execution id.
        if (policy is not null &&
            (!GaltarexTransferRules.ValidPolicy(policy) || bootstrap.ChildExecutionId == Guid.Empty))
        {
            throw new PublicBootstrapRefusal("PolicyFenceInvalid");
        }

        // SingleOrDefault throws if two catalog entries share the configured name.
        ScenarioCatalogEntry? scenario = ScenarioLoader.Catalog().Entries
            .SingleOrDefault(value => value.Name == options.ScenarioName);
        // One refusal covers three checks: the scenario exists, the lowercase hex SHA-256 of its
        // file equals the bootstrap hash exactly, and the room id in "D" form equals
        // options.RoomId.
        if (scenario is null ||
            !string.Equals(
                Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(scenario.Path, cancellationToken))),
                bootstrap.ScenarioHash,
                StringComparison.Ordinal) ||
            options.RoomId != bootstrap.RoomId.ToString("D"))
        {
            throw new PublicBootstrapRefusal("ScenarioIdentityMismatch");
        }

        // Bridge identity covers stateless game binaries; content identity is separately cryptographic.
        MatchIdentity identity = MatchIdentity.Load(AppContext.BaseDirectory, scenario.Scenario.Arena.RngSeed);
        byte[] contentBytes = await File.ReadAllBytesAsync(
            Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json"),
            cancellationToken);
        using JsonDocument document = JsonDocument.Parse(contentBytes);
        // Copies the claimed release and overwrites the host-measured fields, so SameRelease fails
        // if any of those claimed values differ from the host's.
        GaltarexReleaseIdentity host = bootstrap.Release with
        {
            SdkVersion = identity.SdkVersion,
            SimulationToken = MatchSimulation.SimCoreToken,
            ContentHash = identity.ContentHash,
            ContentSchemaVersion = identity.ContentSchemaVersion,
            ContentProtocolVersion = document.RootElement.GetProperty("protocolVersion").GetInt32()
        };
        if (!GaltarexContractRules.SameRelease(bootstrap.Release, host))
        {
            throw new PublicBootstrapRefusal("ReleaseIdentityMismatch");
        }

        // Public rooms are forced to loopback-only and manual start, with admission bound to the
        // bootstrap's room, release and secret.
        return options with
        {
            LoopbackOnly = true,
            ManualStart = true,
            BotsOnly = false,
            PublicAdmission = new PublicAdmissionGate(
                bootstrap.Environment,
                bootstrap.RoomId,
                bootstrap.Release,
                bootstrap.RoomSecret,
                policy: bootstrap.LoadoutPolicy),
            PublicBootstrap = bootstrap
        };
    }

    public static async Task RunAsync(
        MatchServer server,
        TextReader input,
        CancellationTokenSource shutdown)
    {
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                // The read runs with no token, and WaitAsync only stops waiting when shutdown
                // fires; the pending read may keep running after the loop exits.
                string? line = await Task.Run(
                        () => ReadLineAsync(input, CancellationToken.None))
                    .WaitAsync(shutdown.Token);
                if (line is null)
                {
                    break;
                }

                // A literal JSON null yields a null command, which reaches the unknown-command
                // branch.
                PublicRoomCommand? command = JsonSerializer.Deserialize<PublicRoomCommand>(line, Json);
                if (command?.Verb == "start")
                {
                    server.AuthorizePublicStart(command.FundedHumanSeats, command.FundedPot);
                }
                else if (command?.Verb == "prepare")
                {
                    server.AuthorizePublicPreparation(command.FundedHumanSeats, command.FundedPot);
                }
                else if (command?.Verb == "import" && command.Import is not null)
                {
                    server.QueuePublicAvatarImport(command.Import);
                }
                else if (command?.Verb == "stop")
                {
                    break;
                }
                else
                {
                    // This exception is caught by the InvalidOperationException filter below, so
                    // an unknown verb logs a warning and closes control.
                    throw new InvalidOperationException("Unknown public supervisor command.");
                }
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or InvalidOperationException)
        {
            LoggingBootstrap.Warn("Public supervisor control closed (" + exception.GetType().Name + ").");
        }
        finally
        {
            // Runs on every exit, including unfiltered exceptions, so the room shuts down whenever
            // supervisor control ends.
            await shutdown.CancelAsync();
        }
    }

    /// <summary>
    /// Reads one character at a time so nothing past the newline is taken from the reader.
    /// </summary>
    private static async Task<string?> ReadLineAsync(TextReader input, CancellationToken cancellationToken)
    {
        StringBuilder line = new();
        char[] character = new char[1];
        while (await input.ReadAsync(character.AsMemory(), cancellationToken) != 0)
        {
            if (character[0] == '\n')
            {
                // A blank line returns an empty string, not null. TrimEnd drops every trailing
                // '\r', so "a\r\r\n" becomes "a".
                return line.ToString().TrimEnd('\r');
            }

            if (line.Length >= MaximumLineChars)
            {
                throw new IOException("Public supervisor message exceeds its bound.");
            }

            line.Append(character[0]);
        }

        // End of input in the middle of a line is an error; only end of input at a line start
        // yields null.
        if (line.Length != 0)
        {
            throw new IOException("Incomplete public supervisor message.");
        }

        return null;
    }
}
