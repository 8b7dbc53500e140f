/*
 * Writes manifest objects as indented camelCase JSON encoded as UTF-8 without a byte-order mark,
 * leaving out null properties. The typed write helpers join a target directory with a fixed file
 * name and pass it to Write, which creates any missing parent folder and replaces an existing
 * file. The repair manifest comes from walking every file under a client folder, skipping files
 * that match the exclusion patterns, and hashing each remaining file. Entries are then sorted by
 * path, ignoring case.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Distribution;

/// <summary>
/// Serializes and writes the distribution manifest documents.
/// </summary>
/// <remarks>
/// Serialization is indented UTF-8 (no BOM), camelCase names, and nulls omitted.
/// </remarks>
public static class DistributionManifestWriter {
  public const string ClientReleaseFileName = "latest-version.json";
  public const string RepairFileName = "repair-manifest.json";
  public const string ServerCatalogFileName = "servers.json";

  public const string LauncherReleaseFileName = "launcher-manifest.json";

  private static readonly System.Text.UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

  /// <summary>
  /// The web defaults give camelCase property names, and the same options are used to write every
  /// manifest.
  /// </summary>
  public static JsonSerializerOptions JsonOptions { get; } = new JsonSerializerOptions(JsonSerializerDefaults.Web) {
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  public static string Serialize<T>(T manifest) => JsonSerializer.Serialize(manifest, JsonOptions);

  public static void Write<T>(string path, T manifest) {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    var directory = Path.GetDirectoryName(path);
    // A bare file name such as "servers.json" has an empty directory part, so no folder is created
    // and the file is written relative to the current directory.
    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    File.WriteAllText(path, Serialize(manifest), Utf8NoBom);
  }

  public static void WriteClientRelease(string directory, ClientReleaseManifest manifest) => Write(Path.Combine(directory, ClientReleaseFileName), manifest);
  public static void WriteLauncherRelease(string directory, LauncherReleaseManifest manifest) => Write(Path.Combine(directory, LauncherReleaseFileName), manifest);
  public static void WriteRepair(string directory, RepairManifestDocument manifest) => Write(Path.Combine(directory, RepairFileName), manifest);
  public static void WriteServerCatalog(string directory, ServerCatalogDocument catalog) => Write(Path.Combine(directory, ServerCatalogFileName), catalog);

  /// <summary>SHA-256 of a file, uppercase hex.</summary>
  public static string ComputeFileSha256(string filePath) {
    using var stream = File.OpenRead(filePath);
    // The result is 64 uppercase hex characters, because Convert.ToHexString always emits
    // uppercase.
    return Convert.ToHexString(SHA256.HashData(stream));
  }

  /// <summary>
  /// Builds the repair manifest from a client folder. Directories themselves are not entries.
  /// <paramref name="clientZipSha256"/> is recorded as the manifest's SHA-256.
  /// </summary>
  public static RepairManifestDocument BuildRepairManifest(
      string rootDirectory,
      string version,
      string clientZipSha256,
      IEnumerable<string>? excludedPaths = null,
      TimeProvider? clock = null) {
    ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
    // The patterns are materialized once, so the list used for matching is the same list recorded
    // in ExcludedPaths.
    var exclusions = (excludedPaths ?? RepairManifestDocument.DefaultExcludedPaths).ToList();
    var files = new List<RepairFileEntry>();
    foreach (var file in Directory.EnumerateFiles(rootDirectory, "*", SearchOption.AllDirectories)) {
      // Paths are stored with backslashes on every OS, so "sub/a.dll" becomes "sub\a.dll" and
      // matches patterns normalized the same way.
      var relative = Path.GetRelativePath(rootDirectory, file).Replace('/', '\\');
      if (IsExcluded(relative, exclusions)) continue;
      files.Add(new RepairFileEntry(relative, ComputeFileSha256(file), new FileInfo(file).Length));
    }
    // Sorting makes the entry order independent of file-system enumeration order, so the same
    // folder yields the same list.
    files.Sort((left, right) => string.Compare(left.Path, right.Path, StringComparison.OrdinalIgnoreCase));
    return new RepairManifestDocument {
      Version = version,
      Sha256 = clientZipSha256,
      GeneratedAt = (clock ?? TimeProvider.System).GetUtcNow(),
      ExcludedPaths = exclusions,
      Files = files,
    };
  }

  public static bool IsExcluded(string relativePath, IEnumerable<string> excludedPaths) {
    var normalized = relativePath.Replace('/', '\\');
    foreach (var pattern in excludedPaths) {
      var excluded = pattern.Replace('/', '\\');
      if (excluded.EndsWith('*')) {
        var prefix = excluded[..^1];
        if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
      } else if (excluded.StartsWith('*')) {
        var suffix = excluded[1..];
        if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
      } else if (string.Equals(normalized, excluded, StringComparison.OrdinalIgnoreCase)) {
        return true;
      }
    }
    return false;
  }
}
