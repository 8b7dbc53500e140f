using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

public sealed record GaltarexLoggingConfig
{
    /// <summary>Galtarex's own logging at or above this level is emitted.</summary>
    public GaltarexLogLevel Level { get; init; } = GaltarexLogLevel.Info;

    /// <summary>Whether log lines are written to the console.</summary>
    public bool Console { get; init; } = true;

    /// <summary>
    /// Path of the file the runtime writes its log to.
    /// </summary>
    public string File { get; init; } = string.Empty;

    /// <summary>
    /// Level for diagnostics at the simulation interop boundary. Defaults to
    /// warnings only.
    /// </summary>
    public GaltarexLogLevel SimSdkLevel { get; init; } = GaltarexLogLevel.Warn;
}

public sealed record GaltarexTelemetryConfig
{
    /// <summary>
    /// This stays false unless configured, so telemetry is opt-in while social messaging defaults
    /// to on.
    /// </summary>
    public bool Enabled { get; init; }
    public string Directory { get; init; } = string.Empty;
    public double HeartbeatSeconds { get; init; } = 10.0d;

    /// <summary>
    /// A blank or whitespace-only Directory falls back to Galtarex/telemetry under the local
    /// application data folder. Any other value is returned unchanged.
    /// </summary>
    public string ResolveDirectory()
    {
        if (!string.IsNullOrWhiteSpace(Directory))
        {
            return Directory;
        }

        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Galtarex", "telemetry");
    }
}

public sealed record GaltarexSocialConfig
{
    public bool Enabled { get; init; } = true;
    public int CadenceTicks { get; init; } = 5;
    public int CommandLeadTicks { get; init; } = 2;
    public int MoraleTtlTicks { get; init; } = 25;
}

public sealed record GaltarexServerConfig
{
    public const int DefaultPort = 47777;
    public const int DefaultBattlefieldPort = 47778;

    public int Port { get; init; } = DefaultPort;
    public int BattlefieldPort { get; init; } = DefaultBattlefieldPort;
    /// <summary>
    /// Counted in ticks. The default of 2 means one snapshot every second tick.
    /// </summary>
    public int SnapshotIntervalTicks { get; init; } = 2;
    public int MaxClients { get; init; } = 5;
}

/// <summary>
/// The whole <c>galtarex.config.json</c>, one section per part. A section or key the file leaves
/// out keeps its default, and a missing file is all defaults.
/// </summary>
public sealed record GaltarexConfig
{
    private const string FileName = "galtarex.config.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        RespectNullableAnnotations = true,
    };

    public GaltarexLoggingConfig Logging { get; init; } = new();
    public GaltarexTelemetryConfig Telemetry { get; init; } = new();
    public GaltarexSocialConfig Social { get; init; } = new();
    public GaltarexServerConfig Server { get; init; } = new();
    public GaltarexClientConfig Client { get; init; } = new();
    public GaltarexPilotsConfig Pilots { get; init; } = new();
    public GaltarexAccountsConfig Accounts { get; init; } = new();

    /// <summary>
    /// Reads the config beside the binaries (or <paramref name="path"/>). A file that can't be
    /// read or parsed gives the defaults and a warning, so a bad config never stops a start; the
    /// caller emits the warnings once its logging is up.
    /// </summary>
    public static (GaltarexConfig Config, IReadOnlyList<string> Warnings) Load(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
            return (new GaltarexConfig(), []);

        try
        {
            var config = JsonSerializer.Deserialize<GaltarexConfig>(File.ReadAllText(path), JsonOptions);
            if (config is not null)
                return (config, []);
            return (new GaltarexConfig(), [$"Config '{path}' is empty (null); using defaults."]);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return (new GaltarexConfig(), [$"Config '{path}' could not be read ({e.Message}); using defaults."]);
        }
    }
}
