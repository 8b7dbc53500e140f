/*
 * Defines what a scenario catalog scan returns: entries that pair a name and path with a parsed
 * scenario, and issues that carry an error code, recovery text and technical detail. A result
 * holds both lists, each empty by default, so found scenarios and failures can be reported
 * together.
 */
namespace Galtarex.Contracts;

public sealed record ScenarioCatalogEntry(
    string Name,
    string Path,
    ScenarioDefinition Scenario);

public sealed record ScenarioCatalogIssue(
    string Name,
    string Path,
    string ErrorCode,
    string RecoveryText,
    string TechnicalDetail)
{
    internal static ScenarioCatalogIssue MissingDirectory(string path)
    {
        return new ScenarioCatalogIssue(
            string.Empty,
            path,
            ScenarioLoadErrorCodes.CatalogUnavailable,
            "Build the project so content/scenarios is copied beside the game.",
            $"Scenario directory '{path}' does not exist.");
    }

    /// <summary>
    /// An UnauthorizedAccessException maps to AccessDenied and any other exception to IoFailure;
    /// the name stays empty and the exception message becomes the technical detail.
    /// </summary>
    internal static ScenarioCatalogIssue FromException(string path, Exception ex)
    {
        return new ScenarioCatalogIssue(
            string.Empty,
            path,
            ex is UnauthorizedAccessException
                ? ScenarioLoadErrorCodes.AccessDenied
                : ScenarioLoadErrorCodes.IoFailure,
            "Check that the scenario folder is readable, then retry.",
            ex.Message);
    }
}

public sealed record ScenarioCatalogResult
{
    public IReadOnlyList<ScenarioCatalogEntry> Entries { get; init; } =
        Array.Empty<ScenarioCatalogEntry>();

    public IReadOnlyList<ScenarioCatalogIssue> Issues { get; init; } =
        Array.Empty<ScenarioCatalogIssue>();

    public bool HasEntries => Entries.Count > 0;
}
