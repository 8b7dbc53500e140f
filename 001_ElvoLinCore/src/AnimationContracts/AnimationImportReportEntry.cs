namespace ElvoLin.Core.AnimationContracts;

/// <summary>One import-adjustment or validation result.</summary>
public sealed class AnimationImportReportEntry
{
    /// <summary>Stable machine-readable code.</summary>
    public required string Code { get; init; }

    /// <summary>Severity level.</summary>
    public required string Severity { get; init; }

    /// <summary>Human-readable explanation.</summary>
    public required string Message { get; init; }

    /// <summary>Host-side source state, clip or bone name.</summary>
    public string? Source { get; init; }

    /// <summary>Host-side target state, clip or bone name.</summary>
    public string? Target { get; init; }
}
