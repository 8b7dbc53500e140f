/*
 * Holds the settings a Studio shell passes to the bridge: optional handler and provider delegates,
 * the pipe name, a per-instance random session token, size, time and log limits, and the
 * capability set. StudioBridgeResult is the success or error value that handlers return.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TalvoVia;

/// <summary>Local endpoint and capability policy supplied by a Studio shell.</summary>
public sealed class StudioBridgeOptions {
    public const int ProtocolVersion = 1;

    public Func<StudioScenarioRequest, StudioBridgeResult>? ScenarioHandler { get; init; }
    public Func<JsonElement?, StudioBridgeResult>? DirectorHandler { get; init; }
    public Func<StudioRuntimeSnapshot>? SnapshotProvider { get; init; }
    public Func<int, IReadOnlyList<StudioLogEntry>>? LogProvider { get; init; }
    public Action<StudioLogEntry>? DiagnosticSink { get; init; }
    public string ProjectRoot { get; init; } = "";
    /// <summary>
    /// The process id makes the default pipe name differ between running processes.
    /// </summary>
    public string PipeName { get; init; } = $"sysadex-studio-{Environment.ProcessId}";
    public string SessionToken { get; init; } =
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    /// <summary>
    /// 1024 * 1024 bytes, which is 1 MiB per message.
    /// </summary>
    public int MaxMessageBytes { get; init; } = 1024 * 1024;
    public TimeSpan CommandTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public StudioCapability Capabilities { get; init; } = global::TalvoVia.StudioCapabilities.Baseline;
    public int MaxLogEntriesPerRequest { get; init; } = 200;
}

/// <summary>Result returned by Studio scenario and director handlers.</summary>
public sealed record StudioBridgeResult(bool Success, object? Data = null, string? ErrorCode = null,
    string? Message = null) {
    public static StudioBridgeResult Ok(object? data = null) => new(true, data);
    /// <summary>
    /// An error result always carries null data, together with the code and message.
    /// </summary>
    public static StudioBridgeResult Error(string code, string message) => new(false, null, code, message);
}
