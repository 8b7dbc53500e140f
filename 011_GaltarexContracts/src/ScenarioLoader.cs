using System.Text.Json;

namespace Galtarex.Contracts;

/// <summary>
/// What <see cref="ScenarioLoader.TryLoadByName"/> found: the scenario, or why there is none
/// (one of <see cref="ScenarioLoadErrorCodes"/>, with text for the player and for the log).
/// </summary>
public sealed record ScenarioLoadResult
{
    public ScenarioDefinition? Scenario { get; init; }
    public string? ErrorCode { get; init; }
    public string RecoveryText { get; init; } = string.Empty;
    public string TechnicalDetail { get; init; } = string.Empty;
}

/// <summary>
/// Reads scenarios by name from <c>content/scenarios/&lt;name&gt;.json</c> beside the binaries.
/// Every scenario passes <see cref="ScenarioValidator"/> before it is handed out.
/// </summary>
public static class ScenarioLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        RespectNullableAnnotations = true,
    };

    public static string DefaultContentDirectory =>
        Path.Combine(AppContext.BaseDirectory, "content", "scenarios");

    /// <summary>The scenario names in the folder, in ordinal order; none when it is missing.</summary>
    public static IReadOnlyList<string> ListAvailable(string? directory = null)
    {
        directory ??= DefaultContentDirectory;
        if (!Directory.Exists(directory))
            return [];
        return Directory.GetFiles(directory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Order(StringComparer.Ordinal)
            .ToList()!;
    }

    /// <summary>
    /// Loads and validates one scenario. Throws <see cref="FileNotFoundException"/> when no
    /// scenario has that name and <see cref="ScenarioFormatException"/> when it is invalid.
    /// </summary>
    public static ScenarioDefinition LoadByName(string name, string? directory = null)
    {
        directory ??= DefaultContentDirectory;
        var path = PathFor(name, directory);
        if (path is null || !File.Exists(path))
            throw new FileNotFoundException($"No scenario named '{name}' in '{directory}'.", path);
        return LoadFile(path);
    }

    /// <summary><see cref="LoadByName"/> without exceptions: failures come back as an error code.</summary>
    public static ScenarioLoadResult TryLoadByName(string name, string? directory = null)
    {
        directory ??= DefaultContentDirectory;
        var path = PathFor(name, directory);
        if (path is null)
            return Failure(ScenarioLoadErrorCodes.InvalidPath,
                "Use a scenario name from the list, without folders or an extension.",
                $"'{name}' is not a plain scenario name.");
        if (!File.Exists(path))
            return Failure(ScenarioLoadErrorCodes.NotFound,
                "Build the project so content/scenarios is copied beside the game.",
                $"Scenario file '{path}' does not exist.");
        try
        {
            return new ScenarioLoadResult { Scenario = LoadFile(path) };
        }
        catch (ScenarioFormatException e)
        {
            return Failure(ScenarioLoadErrorCodes.InvalidContent,
                $"Run Galtarex.Host --validate {name} and fix the problems it lists.", e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
            return Failure(ScenarioLoadErrorCodes.AccessDenied,
                "Check that the scenario folder is readable, then retry.", e.Message);
        }
        catch (IOException e)
        {
            return Failure(ScenarioLoadErrorCodes.IoFailure,
                "Check that the scenario folder is readable, then retry.", e.Message);
        }
    }

    /// <summary>
    /// Every scenario in the folder: the valid ones as entries, the others as issues, so one bad
    /// file never hides the rest.
    /// </summary>
    public static ScenarioCatalogResult Catalog(string? directory = null)
    {
        directory ??= DefaultContentDirectory;
        if (!Directory.Exists(directory))
            return new ScenarioCatalogResult { Issues = [ScenarioCatalogIssue.MissingDirectory(directory)] };

        IReadOnlyList<string> names;
        try
        {
            names = ListAvailable(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new ScenarioCatalogResult { Issues = [ScenarioCatalogIssue.FromException(directory, e)] };
        }

        var entries = new List<ScenarioCatalogEntry>();
        var issues = new List<ScenarioCatalogIssue>();
        foreach (var name in names)
        {
            var path = Path.Combine(directory, name + ".json");
            var load = TryLoadByName(name, directory);
            if (load.Scenario is { } scenario)
                entries.Add(new ScenarioCatalogEntry(name, path, scenario));
            else
                issues.Add(new ScenarioCatalogIssue(name, path, load.ErrorCode!, load.RecoveryText, load.TechnicalDetail));
        }
        return new ScenarioCatalogResult { Entries = entries, Issues = issues };
    }

    /// <summary>The file a name stands for, or null when the name is not a plain file name.</summary>
    private static string? PathFor(string name, string directory)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Contains('\\')
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        return Path.Combine(directory, name + ".json");
    }

    private static ScenarioDefinition LoadFile(string path)
    {
        ScenarioDefinition? scenario;
        try
        {
            scenario = JsonSerializer.Deserialize<ScenarioDefinition>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException e)
        {
            throw new ScenarioFormatException(path, [e.Message]);
        }
        if (scenario is null)
            throw new ScenarioFormatException(path, ["the file holds null, not a scenario"]);

        var errors = ScenarioValidator.Validate(scenario);
        if (errors.Count > 0)
            throw new ScenarioFormatException(path, errors);
        return scenario;
    }

    private static ScenarioLoadResult Failure(string code, string recovery, string detail) =>
        new() { ErrorCode = code, RecoveryText = recovery, TechnicalDetail = detail };
}
