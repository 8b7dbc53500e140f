namespace TalvoVia;

/// <summary>What a Studio shell may ask of the running game.</summary>
[Flags]
public enum StudioCapability
{
    None = 0,
    /// <summary>Read runtime snapshots.</summary>
    Snapshot = 1,
    /// <summary>Read the log.</summary>
    Logs = 2,
}

public static class StudioCapabilities
{
    /// <summary>The read-only capabilities every Studio bridge offers.</summary>
    public const StudioCapability Baseline = StudioCapability.Snapshot | StudioCapability.Logs;
}

/// <summary>A Studio request to launch a scenario; a negative seed means no fixed seed.</summary>
public sealed record StudioScenarioRequest(string? Name, long Seed = -1);

/// <summary>A point-in-time view of the running game for Studio.</summary>
public sealed record StudioRuntimeSnapshot(string? Scenario, string? Room, IDictionary<string, double> Values, DateTimeOffset CapturedAt);

public sealed record StudioLogEntry(DateTimeOffset Time, string Level, string Message);
