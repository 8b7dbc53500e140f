/*
 * Builds a record of build, package and content identifiers for a match from two optional JSON
 * files under a base directory, plus a caller-supplied seed. It then emits that record as a nested
 * JSON object or as a single transcript line. Load reads the stamp file for SDK and package
 * versions and the content manifest for the content hash, version and schema. A missing,
 * unreadable or malformed file, or a field that is absent, non-string or blank, leaves that value
 * as Unknown (schema as 0) instead of failing the load.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Galtarex.Match;

public sealed record MatchIdentity(
    string    GaltarexVersion,
    string    SdkMode,
    string    SdkVersion,
    string    RelationshipEngineVersion,
    string    BridgePackageVersion,
    string    GolgedarVersion,
    string    ContentHash,
    string    ContentVersion,
    int       ContentSchemaVersion,
    ulong     Seed,
    int       TickRate)
{
    /// <summary>
    /// Sentinel written into every string field that could not be read, so each output key always
    /// carries a value.
    /// </summary>
    public const string Unknown = "unknown";
    public const string StampFileName = "galtarex-identity.json";

    public static MatchIdentity Load(
        string  baseDirectory,
        ulong   seed,
        string? galtarexVersion = null)
    {
        // Checked up front so a null fails here with this parameter's name rather than later
        // inside Path.Combine.
        ArgumentNullException.ThrowIfNull(baseDirectory);

        var sdkMode   = Unknown;
        var sdkVer    = Unknown;
        var reVer     = Unknown;
        var bridgeVer = Unknown;
        var golVer    = Unknown;
        var hash      = Unknown;
        var version   = Unknown;
        // Schema is an int, so its "not read" value is 0 rather than Unknown.
        var schema    = 0;

        // TryParse may return null; a using over null is allowed and simply disposes nothing.
        using (var stamp = TryParse(
                   Path.Combine(baseDirectory, StampFileName)))
        {
            if (stamp is not null)
            {
                sdkMode   = ReadString(stamp.RootElement, "sdkMode");
                sdkVer    = ReadString(stamp.RootElement, "sdkVersion");
                reVer     = ReadString(stamp.RootElement,
                                "relationshipEngineVersion");
                bridgeVer = ReadString(stamp.RootElement,
                                "bridgePackageVersion");
                golVer    = ReadString(stamp.RootElement,
                                "golgedarVersion");
            }
        }

        using (var manifest = TryParse(Path.Combine(
                   baseDirectory, "GameData", "Phase1",
                   "content-manifest.json")))
        {
            if (manifest is not null)
            {
                hash    = ReadString(manifest.RootElement, "contentHash");
                version = ReadString(manifest.RootElement, "contentVersion");

                // Only a JSON number that fits in Int32 is taken: 3 gives 3, while 3.5 or the
                // string "3" leaves schema at 0.
                if (manifest.RootElement.TryGetProperty(
                        "schemaVersion", out var s) &&
                    s.ValueKind == JsonValueKind.Number &&
                    s.TryGetInt32(out var n))
                {
                    schema = n;
                }
            }
        }

        // An explicit galtarexVersion argument wins over the entry assembly's version, and
        // TickRate is fixed at 50 whatever the files contain.
        return new MatchIdentity(
            GaltarexVersion:         galtarexVersion ?? EntryAssemblyVersion(),
            SdkMode:                   sdkMode,
            SdkVersion:                sdkVer,
            RelationshipEngineVersion: reVer,
            BridgePackageVersion:      bridgeVer,
            GolgedarVersion:           golVer,
            ContentHash:               hash,
            ContentVersion:            version,
            ContentSchemaVersion:      schema,
            Seed:                      seed,
            TickRate:                  50);
    }

    public void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        // Writing a named property requires the caller to have already opened an enclosing JSON
        // object on this writer.
        writer.WriteStartObject("identity");
        writer.WriteString("galtarexVersion",         GaltarexVersion);
        writer.WriteString("sdkMode",                   SdkMode);
        writer.WriteString("sdkVersion",                SdkVersion);
        writer.WriteString("relationshipEngineVersion", RelationshipEngineVersion);
        writer.WriteString("bridgePackageVersion",      BridgePackageVersion);
        writer.WriteString("golgedarVersion",           GolgedarVersion);
        writer.WriteString("contentHash",               ContentHash);
        writer.WriteString("contentVersion",            ContentVersion);
        writer.WriteNumber("contentSchemaVersion",      ContentSchemaVersion);
        writer.WriteNumber("seed",                      Seed);
        writer.WriteNumber("tickRate",                  TickRate);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Formatting with the invariant culture keeps numeric fields such as seed free of
    /// culture-specific characters across machines.
    /// </summary>
    public string ToTranscriptLine() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"IDENTITY galtarex={GaltarexVersion} sdk={SdkVersion} " +
            $"sdkMode={SdkMode} " +
            $"content={ContentHash} contentVersion={ContentVersion} " +
            $"contentSchema={ContentSchemaVersion} " +
            $"relationshipEngine={RelationshipEngineVersion} " +
            $"bridge={BridgePackageVersion} golgedar={GolgedarVersion} " +
            $"seed={Seed} tickRate={TickRate}");

    private static string EntryAssemblyVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        var version  = assembly?.GetCustomAttribute<
                           AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion;

        // A missing entry assembly, a missing attribute and a blank version all collapse to
        // Unknown.
        return string.IsNullOrWhiteSpace(version) ? Unknown : version;
    }

    private static JsonDocument? TryParse(string path)
    {
        try
        {
            // A file that does not exist returns null silently; only read or parse failures below
            // are logged.
            return File.Exists(path)
                ? JsonDocument.Parse(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex)
            when (ex is IOException or
                  UnauthorizedAccessException or
                  JsonException)
        {
            // Only I/O, permission and JSON errors are caught here; any other exception propagates
            // out of Load.
            LoggingBootstrap.Warn(
                $"identity source unreadable, stamping '{Unknown}': " +
                $"{path}: {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// The root must be a JSON object, so an array or scalar root yields Unknown for every field,
    /// as does a whitespace-only string value.
    /// </summary>
    private static string ReadString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!
            : Unknown;
}
