/*
 * Describes one worker's configuration, read from a JSON manifest of at most 16 KiB. IsValid
 * checks that each field is in range and that the release identity matches the build and content
 * shipped beside the executable. HasHeadroom separately measures current free memory and disk on a
 * Linux host against the configured room count. LoadAsync deserializes the file and returns an
 * instance only if it passes IsValid, so later calls can rely on the validated ranges. HasHeadroom
 * reads live system state and can give a different answer each time it is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Match;
using Galtarex.Host.Serve;

namespace Galtarex.Host.Battlefield;

public sealed record PublicWorkerOptions(
    string Environment,
    string WorkerId,
    string PlatformUrl,
    string WorkerKeyId,
    int MaximumRooms,
    GaltarexReleaseIdentity Release)
{
    /// <summary>
    /// The empty default fails IsValid, so every manifest must give an absolute StateDirectory.
    /// </summary>
    public string StateDirectory { get; init; } = "";
    public int MinimumFreeDiskGiB { get; init; } = 4;
    public int MinimumFreeMemoryMiB { get; init; } = 1024;
    public int RoomMemoryMiB { get; init; } = 512;
    public int BridgeHealthPort { get; init; } = 0;

    public bool IsValid()
    {
        if (!GaltarexEnvironment.IsValid(Environment)
            || string.IsNullOrWhiteSpace(StateDirectory)
            || !Path.IsPathFullyQualified(StateDirectory)
            || MaximumRooms is < 1 or > 8 || BridgeHealthPort is < 0 or > 65535
            || MinimumFreeDiskGiB is < 1 or > 1024
            || MinimumFreeMemoryMiB is < 512 or > 1_048_576
            || RoomMemoryMiB is < 256 or > 1_048_576
            || string.IsNullOrWhiteSpace(WorkerId) || WorkerId.Length > 128
            || !WorkerId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || string.IsNullOrWhiteSpace(WorkerKeyId)
            || !Uri.TryCreate(PlatformUrl, UriKind.Absolute, out Uri? endpoint)
            || (endpoint.Scheme is not "https" and not "http")
            || endpoint.Scheme == "http" && !endpoint.IsLoopback
            || endpoint.AbsolutePath != "/" || endpoint.Query.Length != 0
            || endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0
            || !GaltarexContractRules.SameRelease(Release, Release))
        { return false; }
        // Only after the field checks pass is the release compared with the build on disk; a
        // missing content manifest or a missing protocolVersion property throws instead of
        // returning false.
        MatchIdentity current = MatchIdentity.Load(AppContext.BaseDirectory, 0, null);
        using JsonDocument pinned = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(
            AppContext.BaseDirectory, "GameData", "Phase1", "content-manifest.json")));
        return Release.SdkVersion == current.SdkVersion
            && Release.SimulationToken == MatchSimulation.SimCoreToken
            && Release.ContentHash == current.ContentHash
            && Release.ContentSchemaVersion == current.ContentSchemaVersion
            && Release.ContentProtocolVersion == pinned.RootElement.GetProperty("protocolVersion").GetInt32();
    }

    public bool HasHeadroom()
    {
        // Non-Linux hosts always report no headroom, because available memory is read from
        // /proc/meminfo.
        if (!OperatingSystem.IsLinux()) { return false; }
        try
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            // For the base directory and the state directory, this picks the mounted drive with
            // the longest matching root. "/srv/state" on drives "/" and "/srv" resolves to "/srv".
            // The root "/" trims to "", so every absolute path can still match it. A path with no
            // matching drive gives null, which fails the disk check below.
            DriveInfo[] required = new[] { AppContext.BaseDirectory, StateDirectory }
                .Select(Path.GetFullPath)
                .Select(path => drives.Where(value => path == value.RootDirectory.FullName.TrimEnd('/')
                        || path.StartsWith(value.RootDirectory.FullName.TrimEnd('/') + "/",
                            StringComparison.Ordinal))
                    .OrderByDescending(value => value.RootDirectory.FullName.Length).FirstOrDefault())
                .ToArray();
            // A line such as "MemAvailable:  2048000 kB" splits into tokens whose second element
            // is the count in KiB; if the line is missing, the array is empty and the check fails.
            string[] memory = File.ReadLines("/proc/meminfo")
                .FirstOrDefault(line => line.StartsWith("MemAvailable:", StringComparison.Ordinal))?
                .Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            // The memory need is MinimumFreeMemoryMiB plus RoomMemoryMiB for each room, converted
            // to KiB. With the defaults and 8 rooms, that is (1024 + 512*8) * 1024 = 5,242,880
            // KiB. Each drive must also hold MinimumFreeDiskGiB in bytes, for example 4 GiB =
            // 4,294,967,296.
            return memory.Length >= 2 && long.TryParse(memory[1],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long availableKiB)
                && availableKiB >= (MinimumFreeMemoryMiB
                    + (long)RoomMemoryMiB * MaximumRooms) * 1024L
                && required.All(drive => drive is not null && drive.AvailableFreeSpace
                    >= MinimumFreeDiskGiB * 1024L * 1024L * 1024L);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    public static async Task<PublicWorkerOptions> LoadAsync(string path, CancellationToken cancellationToken)
    {
        // The size is checked before any content is read; FileInfo.Length throws if the file does
        // not exist.
        if (new FileInfo(path).Length > 16384) { throw new IOException("Worker manifest exceeds its bound."); }
        PublicWorkerOptions? options = JsonSerializer.Deserialize<PublicWorkerOptions>(
            await File.ReadAllTextAsync(path, cancellationToken), PublicRoomControl.Json);
        // A null result and a failed validation both surface as the same
        // InvalidOperationException.
        return (options is not null && options.IsValid())
            ? options : throw new InvalidOperationException("Worker manifest is invalid or incompatible.");
    }
}
