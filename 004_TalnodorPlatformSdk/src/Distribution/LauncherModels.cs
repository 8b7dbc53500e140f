/*
 * Immutable records for a game app entry, a client release and a launcher release, which
 * System.Text.Json can read and write. Each record gathers JSON properties that match none of its
 * members in its own Extra dictionary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Distribution;

public sealed record GameAppManifest
{
    public required string GameKey { get; init; }
    public required string AppId { get; init; }
    public required string DisplayName { get; init; }
    public string? Description { get; init; }
    public string? SoftwareLaunchPath { get; init; }
    public string? ClientDownloadUrl { get; init; }
    public bool SupportsLeaderboard { get; init; }
    public string? LeaderboardPath { get; init; }
    /// <summary>
    /// When the JSON omits this property, the initializer leaves it as "client_download". An
    /// explicit JSON null still sets it to null.
    /// </summary>
    public string? SurfaceKind { get; init; } = "client_download";

    /// <summary>
    /// Properties with no matching member are collected here, and they are written back out when
    /// the record is serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record ClientReleaseManifest
{
    public required string Version { get; init; }
    /// <summary>
    /// Mandatory is true unless the JSON sets it to false.
    /// </summary>
    public bool Mandatory { get; init; } = true;
    public string? MinLauncherVersion { get; init; }
    public string? MinClientBuild { get; init; }
    public string? AssetUrl { get; init; }
    public string? DownloadUrl { get; init; }
    public string? LauncherDownloadUrl { get; init; }
    public string? RepairManifestUrl { get; init; }
    public string? VersionedDownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    /// <summary>
    /// A missing size stays 0.
    /// </summary>
    public long SizeBytes { get; init; }
    public string? ContentHash { get; init; }
    public string? SourceHash { get; init; }
    public string? SourceHashShort { get; init; }
    public string? SourceHashAlgorithm { get; init; }
    public string? ReleaseTag { get; init; }
    public DateTimeOffset? ReleasedAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record LauncherReleaseManifest
{
    public required string LauncherVersion { get; init; }
    /// <summary>
    /// Because these are required, code that creates the record must set them, and System.Text.Json
    /// rejects JSON that lacks either one.
    /// </summary>
    public required string Sha256 { get; init; }
    public long SizeBytes { get; init; }
    public string? AssetUrl { get; init; }
    public string? SourceHash { get; init; }
    public DateTimeOffset? ReleasedAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
