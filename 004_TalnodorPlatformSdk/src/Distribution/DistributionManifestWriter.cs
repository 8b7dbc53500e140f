/*
 * Serializes the four distribution manifests as indented web-style JSON into fixed file names
 * under a target directory, and builds the repair manifest by walking a deployed folder.
 * BuildRepairManifest hashes each file with ComputeFileSha256 unless IsExcluded rejects it, so
 * both of them work on backslash-separated relative paths. Write creates the parent directory
 * before writing UTF-8 text without a byte order mark.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Distribution;

/// <summary>Produces the distribution manifest set: server catalog, client release, launcher release and repair.</summary>
public static class DistributionManifestWriter
{
    public const string ServerCatalogFileName = "servers.json";
    public const string ClientReleaseFileName = "latest-version.json";
    public const string LauncherReleaseFileName = "launcher-manifest.json";
    public const string RepairFileName = "repair-manifest.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and null properties
    /// are left out of the output instead of being written as null.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize<T>(T manifest) => JsonSerializer.Serialize(manifest, JsonOptions);

    public static void Write<T>(string path, T manifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var parent = Path.GetDirectoryName(path);
        // A bare file name has an empty parent, so no directory is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        // Any existing file at the path is overwritten.
        File.WriteAllText(path, Serialize(manifest), Utf8NoBom);
    }

    public static void WriteServerCatalog(string directory, ServerCatalogDocument catalog)
        => Write(Path.Combine(directory, ServerCatalogFileName), catalog);

    public static void WriteClientRelease(string directory, ClientReleaseManifest manifest)
        => Write(Path.Combine(directory, ClientReleaseFileName), manifest);

    public static void WriteLauncherRelease(string directory, LauncherReleaseManifest manifest)
        => Write(Path.Combine(directory, LauncherReleaseFileName), manifest);

    public static void WriteRepair(string directory, RepairManifestDocument manifest)
        => Write(Path.Combine(directory, RepairFileName), manifest);

    /// <summary>Computes the uppercase SHA-256 hex of a file (hashes are hex, not Base64).</summary>
    public static string ComputeFileSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        // HashData reads the stream to its end, and ToHexString turns the 32-byte digest into 64
        // uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Builds a repair manifest from a deployed distribution folder, hashing every file except the
    /// exclusions (the default exclusions when none are given).
    /// </summary>
    public static RepairManifestDocument BuildRepairManifest(
        string rootDirectory,
        string version,
        string clientZipSha256,
        IEnumerable<string>? excludedPaths = null,
        TimeProvider? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        // The list is built once because it is both used for matching and stored in the manifest.
        // An explicitly empty sequence excludes nothing, whereas null falls back to the defaults.
        var exclusions = (excludedPaths ?? RepairManifestDocument.DefaultExcludedPaths).ToList();

        var files = new List<RepairFileEntry>();
        foreach (var file in Directory.EnumerateFiles(rootDirectory, "*", SearchOption.AllDirectories))
        {
            // Forward slashes become backslashes, so entries and matching look the same on every
            // OS. For example, 'bin/app.dll' becomes 'bin\app.dll'.
            var relative = Path.GetRelativePath(rootDirectory, file).Replace('/', '\\');
            if (IsExcluded(relative, exclusions)) continue;
            files.Add(new RepairFileEntry(relative, ComputeFileSha256(file), new FileInfo(file).Length));
        }
        // A case-insensitive sort makes the list independent of enumeration order, so the same
        // folder always produces the same file order.
        files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        return new RepairManifestDocument
        {
            Version = version,
            Sha256 = clientZipSha256,
            GeneratedAt = (clock ?? TimeProvider.System).GetUtcNow(),
            ExcludedPaths = exclusions,
            Files = files
        };
    }

    /// <summary>Glob-style matching: "*" everything, "prefix*", "*suffix", or exact path.</summary>
    public static bool IsExcluded(string relativePath, IEnumerable<string> excludedPaths)
    {
        var path = relativePath.Replace('/', '\\');
        foreach (var exclusion in excludedPaths)
        {
            var pattern = exclusion.Replace('/', '\\');

            // Patterns are checked in this order, trailing star first. A lone '*' becomes an empty
            // prefix that matches every path, and '*x*' is treated as the prefix '*x' with a
            // literal star.
            if (pattern.EndsWith('*'))
            {
                var prefix = pattern[..^1];
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (pattern.StartsWith('*'))
            {
                // For example, '*.log' matches 'logs\a.LOG' because the comparison ignores case.
                var suffix = pattern[1..];
                if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(path, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
}
