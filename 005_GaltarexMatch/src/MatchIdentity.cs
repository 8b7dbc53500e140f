/*
 * Builds a record of the versions and content hash behind a match from two optional JSON files
 * under a base directory, then emits it either as a nested JSON object or as a single transcript
 * line. Load reads the stamp file beside the executable for the SDK, relationship engine, bridge
 * and golgedar versions, and reads the Phase1 content manifest for the hash, version and schema
 * number. Any absent, unparseable or mistyped value becomes Unknown, or 0 for the schema. The
 * Galtarex version comes from the caller or from the entry assembly's informational version, and
 * the tick rate and simulation identity are captured at load time.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.Core;

namespace Galtarex.Match
{
    /// <summary>
    /// What produced this match: every version string and content hash
    /// the arena is built from, measured rather than trusted.
    /// </summary>
    public sealed record MatchIdentity(
        string GaltarexVersion,
        string SdkMode,
        string SdkVersion,
        string RelationshipEngineVersion,
        string BridgePackageVersion,
        string GolgedarVersion,
        string ContentHash,
        string ContentVersion,
        int ContentSchemaVersion,
        ulong Seed,
        int TickRate,
        SimulationIdentity? Simulation = null)
    {
        /// <summary>Stamped wherever the source is missing or unreadable.</summary>
        public const string Unknown = "unknown";

        /// <summary>
        /// Version stamp read from beside the dedicated executable, so
        /// release and local archive runs stop being indistinguishable.
        /// </summary>
        public const string StampFileName = "galtarex-identity.json";

        /// <summary>
        /// Loads the binary's version stamp and the staged content
        /// manifest. Missing inputs resolve to <see cref="Unknown"/>
        /// rather than failing: identity is evidence, and losing a
        /// field is better than losing the match.
        /// </summary>
        public static MatchIdentity Load(string baseDirectory, ulong seed, string? galtarexVersion = null)
        {
            // Only the base directory is checked; a null galtarexVersion is allowed and means the
            // entry assembly's version is used instead.
            ArgumentNullException.ThrowIfNull(baseDirectory);

            // Every field starts as Unknown, so a missing stamp file, or a stamp that lacks a key,
            // leaves that field stamped rather than empty.
            string sdkMode = Unknown, sdkVersion = Unknown, relationship = Unknown,
                   bridge = Unknown, golgedar = Unknown;

            // TryParse returns null for a missing or unreadable file, and a using over null does
            // nothing; the document is disposed once the strings have been read out of it.
            using (var document = TryParse(Path.Combine(baseDirectory, StampFileName)))
            {
                if (document is not null)
                {
                    sdkMode      = ReadString(document.RootElement, "sdkMode");
                    sdkVersion   = ReadString(document.RootElement, "sdkVersion");
                    relationship = ReadString(document.RootElement, "relationshipEngineVersion");
                    bridge       = ReadString(document.RootElement, "bridgePackageVersion");
                    golgedar     = ReadString(document.RootElement, "golgedarVersion");
                }
            }

            string contentHash = Unknown, contentVersion = Unknown;
            int contentSchema = 0;
            // The manifest sits at a fixed relative path, GameData/Phase1, which is the same
            // directory later handed to SimulationIdentity.Capture.
            using (var document = TryParse(Path.Combine(
                       baseDirectory, "GameData", "Phase1", "content-manifest.json")))
            {
                if (document is not null)
                {
                    contentHash    = ReadString(document.RootElement, "contentHash");
                    contentVersion = ReadString(document.RootElement, "contentVersion");
                    // The schema version is kept only when it is a JSON number that fits an Int32;
                    // a string, a fraction such as 2.5 or a value beyond Int32 range leaves it at
                    // 0.
                    if (document.RootElement.TryGetProperty("schemaVersion", out var schema)
                        && schema.ValueKind == JsonValueKind.Number
                        && schema.TryGetInt32(out var number))
                    {
                        contentSchema = number;
                    }
                }
            }

            // The seed is stored as given and also passed to the simulation capture; TickRate is
            // read from MatchSimulation at this moment, not from either file.
            return new MatchIdentity(
                GaltarexVersion:      galtarexVersion ?? EntryAssemblyVersion(),
                SdkMode:                sdkMode,
                SdkVersion:             sdkVersion,
                RelationshipEngineVersion: relationship,
                BridgePackageVersion:   bridge,
                GolgedarVersion:        golgedar,
                ContentHash:            contentHash,
                ContentVersion:         contentVersion,
                ContentSchemaVersion:   contentSchema,
                Seed:                   seed,
                TickRate:               MatchSimulation.TickRate,
                Simulation:             SimulationIdentity.Capture(
                                            seed,
                                            armyCombat: true,
                                            profile: SimulationRuntimeProfile.Arena,
                                            directory: Path.Combine(
                                                baseDirectory, "GameData", "Phase1")));
        }

        /// <summary>Populates the open writer's current object with <c>identity</c>.</summary>
        public void WriteTo(Utf8JsonWriter writer)
        {
            // Writes a property named identity, so the writer must already be positioned inside an
            // open object, which the caller closes.
            ArgumentNullException.ThrowIfNull(writer);

            writer.WriteStartObject("identity");
            writer.WriteString("galtarexVersion", GaltarexVersion);
            writer.WriteString("sdkMode", SdkMode);
            writer.WriteString("sdkVersion", SdkVersion);
            writer.WriteString("relationshipEngineVersion", RelationshipEngineVersion);
            writer.WriteString("bridgePackageVersion", BridgePackageVersion);
            writer.WriteString("golgedarVersion", GolgedarVersion);
            writer.WriteString("contentHash", ContentHash);
            writer.WriteString("contentVersion", ContentVersion);
            writer.WriteNumber("contentSchemaVersion", ContentSchemaVersion);
            writer.WriteNumber("seed", Seed);
            writer.WriteNumber("tickRate", TickRate);
            // A null Simulation is serialized as a JSON null, so the simulation key is present in
            // every identity object.
            writer.WritePropertyName("simulation");
            JsonSerializer.Serialize(writer, Simulation);
            writer.WriteEndObject();
        }

        /// <summary>One transcript line. Kept greppable and stable.</summary>
        public string ToTranscriptLine() =>
            string.Create(CultureInfo.InvariantCulture,
                $"IDENTITY galtarex={GaltarexVersion} sdk={SdkVersion} sdkMode={SdkMode} " +
                $"content={ContentHash} contentVersion={ContentVersion} contentSchema={ContentSchemaVersion} " +
                $"relationshipEngine={RelationshipEngineVersion} bridge={BridgePackageVersion} golgedar={GolgedarVersion} " +
                $"seed={Seed} tickRate={TickRate} profile={Simulation?.Profile.Id ?? Unknown} physics={Simulation?.PhysicsBackend ?? Unknown} " +
                $"simulationModule={Simulation?.SimulationModule ?? Unknown} sharedModule={Simulation?.SharedModule ?? Unknown}");

        private static string EntryAssemblyVersion()
        {
            // A missing link anywhere in the chain, such as no entry assembly or no
            // informational-version attribute, yields null here, and null or whitespace then
            // becomes Unknown.
            var version = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            return string.IsNullOrWhiteSpace(version) ? Unknown : version;
        }

        private static JsonDocument? TryParse(string path)
        {
            try
            {
                // A file that does not exist returns null silently; only a file that exists but
                // cannot be read or parsed produces a warning.
                return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only I/O, access and JSON errors are absorbed here; any other exception still
                // propagates out of Load.
                LoggingBootstrap.Warn($"identity source unreadable, stamping '{Unknown}': {path}: {exception.Message}");
                return null;
            }
        }

        private static string ReadString(JsonElement root, string name)
        {
            // A root that is not an object, an absent key, a non-string value and an empty or
            // whitespace string all fall through to Unknown; for example "sdkVersion": 3 stamps
            // unknown rather than "3".
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var property)
                && property.ValueKind == JsonValueKind.String)
            {
                var value = property.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return Unknown;
        }
    }
}
