/*
 * Settable data types that together describe a prompt catalog. The catalog holds template
 * summaries, each listing its inputs, plus run summaries that each name a prompt id.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// Browser-free, credential-free prompt summaries shared by native clients.
/// Contains metadata and continuation state only; full prompt bodies and
/// credentials never enter this catalog.
/// </summary>
public sealed class PromptSummaryCatalog
{
    public int SchemaVersion { get; set; }
    /// <summary>
    /// Defaults to "unavailable" until a caller assigns another state.
    /// </summary>
    public string State { get; set; } = "unavailable";
    public string Source { get; set; } = "";
    public string Version { get; set; } = "";
    public string Revision { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>
    /// These start as empty arrays, so a fresh catalog can be iterated without null checks.
    /// </summary>
    public PromptTemplateSummary[] Prompts { get; set; } = [];
    public PromptRunSummary[] Runs { get; set; } = [];
}

public sealed class PromptTemplateSummary
{
    public string PromptId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string UseWhen { get; set; } = "";
    public string Chain { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Revision { get; set; } = "";
    /// <summary>
    /// Defaults to "advisory" when not set.
    /// </summary>
    public string Automation { get; set; } = "advisory";
    public bool Available { get; set; }
    public PromptInputSummary[] Inputs { get; set; } = [];
}

public sealed class PromptInputSummary
{
    public string Name { get; set; } = "";
    public bool Required { get; set; }
    /// <summary>
    /// Nullable, but it starts as an empty string, so it is null only after an explicit assignment.
    /// </summary>
    public string? Description { get; set; } = "";
    public string? Default { get; set; }
    public string? Example { get; set; }
}

public sealed class PromptRunSummary
{
    public string PromptId { get; set; } = "";
    /// <summary>
    /// Defaults to "unknown" until a status is assigned.
    /// </summary>
    public string Status { get; set; } = "unknown";
    public string? Stage { get; set; } = "";
}
