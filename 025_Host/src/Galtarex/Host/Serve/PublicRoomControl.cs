/*
 * Reads newline-delimited JSON from a supervisor through a TextReader. BootstrapAsync takes the
 * first line as the room bootstrap, and RunAsync takes the lines after it as commands. The
 * bootstrap is accepted only when three things match: the named scenario file's SHA-256, the room
 * id, and the release it names, checked against this build's identity. The returned options are
 * loopback-only, manually started and gated by a PublicAdmissionGate. Both methods pull lines from
 * the same reader through ReadLineAsync, so RunAsync has to follow BootstrapAsync.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Host.Serve;

public static class PublicRoomControl
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A line may hold at most 16384 characters, not counting its newline.
    /// </summary>
    private const int MaximumLineChars = 16 * 1024;

    public static async Task<ServeOptions> BootstrapAsync(ServeOptions options, TextReader input, CancellationToken cancellationToken)
    {
        var line = await ReadLineAsync(input, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The public supervisor pipe is closed.");
        var bootstrap = JsonSerializer.Deserialize<PublicRoomBootstrap>(line, Json)
            ?? throw new InvalidOperationException("The public bootstrap is missing.");
        var scenario = ScenarioLoader.Catalog().Entries.SingleOrDefault(value => value.Name == options.ScenarioName);
        // The file hash is lowercase hex compared ordinally, and the room id uses the "D" format
        // (hyphenated, no braces).
        if (scenario is null || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(scenario.Path, cancellationToken))), bootstrap.ScenarioHash, StringComparison.Ordinal)
            || options.RoomId != bootstrap.RoomId.ToString("D"))
        {
            throw new InvalidOperationException("The public scenario revision does not match the assigned room.");
        }
        var identity = MatchIdentity.Load(AppContext.BaseDirectory, scenario.Scenario.Arena.RngSeed);
        using var manifest = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json"), cancellationToken));
        // Copies the supervisor's release with this build's own values swapped in, so SameRelease
        // rejects any mismatch in them.
        var exact = bootstrap.Release with { SdkVersion = identity.SdkVersion, SimulationToken = MatchSimulation.SimCoreToken, ContentHash = identity.ContentHash, ContentSchemaVersion = identity.ContentSchemaVersion, ContentProtocolVersion = manifest.RootElement.GetProperty("protocolVersion").GetInt32() };
        if (!GaltarexContractRules.SameRelease(bootstrap.Release, exact)) throw new InvalidOperationException("The public host release is incompatible.");
        return options with { LoopbackOnly = true, ManualStart = true, BotsOnly = false, PublicAdmission = new PublicAdmissionGate(bootstrap.Environment, bootstrap.RoomId, bootstrap.Release, bootstrap.RoomSecret), PublicBootstrap = bootstrap };
    }

    public static async Task RunAsync(MatchServer server, TextReader input, CancellationTokenSource shutdown)
    {
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                // The read itself is never cancelled; only the wait is dropped on shutdown.
                var line = await Task.Run(() => ReadLineAsync(input, CancellationToken.None)).WaitAsync(shutdown.Token).ConfigureAwait(false);
                if (line is null) break;
                var command = JsonSerializer.Deserialize<PublicRoomCommand>(line, Json);
                // A JSON null or unknown verb throws. That is caught below and logged, and finally
                // still cancels shutdown.
                if (command?.Verb == "start") server.AuthorizePublicStart(command.FundedHumanSeats, command.FundedPot);
                else if (command?.Verb == "stop") break;
                else throw new InvalidOperationException("Unknown public supervisor command.");
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or JsonException or ArgumentException or InvalidOperationException)
        {
            LoggingBootstrap.Warn("Public supervisor control closed (" + error.GetType().Name + ").");
        }
        finally { await shutdown.CancelAsync(); }
    }

    private static async Task<string?> ReadLineAsync(TextReader input, CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var character = new char[1];
        // Reads one character at a time, so nothing past the newline is taken out of the reader.
        while (await input.ReadAsync(character.AsMemory(), cancellationToken) is 1)
        {
            if (character[0] == '\n') return line.ToString().TrimEnd('\r');
            // The length is checked before appending, so the 16385th character throws.
            if (line.Length >= MaximumLineChars) throw new IOException("Public supervisor message exceeds its bound.");
            line.Append(character[0]);
        }
        // End of input mid-line is an error, while a clean end returns null.
        if (line.Length != 0) throw new IOException("Incomplete public supervisor message.");
        return null;
    }
}
