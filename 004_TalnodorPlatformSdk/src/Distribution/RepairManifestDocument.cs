/*
 * Manifest records for a repair: a version and SHA-256 value, then a list of files, each with a
 * relative path, SHA-256 hash and byte size, plus path patterns to exclude.
 */
namespace Talnodor.Platform.Sdk.Distribution;

public sealed record RepairManifestDocument
{
    public required string Version { get; init; }
    public required string Sha256 { get; init; }
    public DateTimeOffset? GeneratedAt { get; init; }
    public List<string> ExcludedPaths { get; init; } = [];
    public List<RepairFileEntry> Files { get; init; } = [];

    /// <summary>
    /// Shared default exclusion patterns that include wildcards; the instance ExcludedPaths list
    /// starts empty and is not filled from these defaults here.
    /// </summary>
    public static IReadOnlyList<string> DefaultExcludedPaths { get; } =
    [
        "talnodor.json",
        "guest.json",
        "client.settings.json",
        "imgui.ini",
        "logs/*",
        "state/*",
        "*.log",
        "*.tmp",
    ];
}

public sealed record RepairFileEntry(string Path, string Sha256, long Size);
