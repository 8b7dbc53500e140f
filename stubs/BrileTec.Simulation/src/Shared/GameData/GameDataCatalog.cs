// A stand-in for the BrileTec simulation engine's game-data catalog, written from the callers in this repository.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Creatures, classes and skills read from a Phase1 content folder: content-manifest.json marks
/// the folder and names its version; creatures.json, classes.json and skills.json each hold a JSON
/// array of definitions (camelCase properties, enums by name).
/// </summary>
public sealed class GameDataCatalog
{
    internal const string ManifestName = "content-manifest.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<int, CreatureDefinition> _creatures = new();

    /// <summary>The catalog the simulation reads; filled by <see cref="GameContentLoader"/>.</summary>
    public static GameDataCatalog Shared { get; } = new();

    public Dictionary<string, ClassDefinition> Classes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<int, SkillDefinition> Skills { get; } = new();

    internal IEnumerable<int> CreatureIds => _creatures.Keys;

    public bool TryGetCreature(int id, out CreatureDefinition creature) =>
        _creatures.TryGetValue(id, out creature!);

    public bool TryGetSkill(int id, out SkillDefinition skill) =>
        Skills.TryGetValue(id, out skill!);

    /// <summary>Reads the manifest and every file it lists; on failure the catalog keeps what it had.</summary>
    public bool TryLoadFromDirectory(string directory, out string message)
    {
        try
        {
            var manifestPath = Path.Combine(directory, ManifestName);
            if (!File.Exists(manifestPath))
            {
                message = $"No {ManifestName} in {directory}.";
                return false;
            }

            var manifest = Read<ManifestFile>(manifestPath);
            var creatures = Read<List<CreatureDefinition>>(Path.Combine(directory, "creatures.json"));
            var classes = Read<List<ClassDefinition>>(Path.Combine(directory, "classes.json"));
            var skills = Read<List<SkillDefinition>>(Path.Combine(directory, "skills.json"));
            foreach (var creature in creatures)
            {
                _creatures[creature.Id] = creature;
            }

            foreach (var definition in classes)
            {
                Classes[definition.Id] = definition;
            }

            foreach (var skill in skills)
            {
                Skills[skill.Id] = skill;
            }

            message = $"Loaded {manifest.ContentVersion}: {creatures.Count} creatures, {classes.Count} classes, {skills.Count} skills.";
            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            message = $"Cannot load content from {directory}: {exception.Message}";
            return false;
        }
    }

    /// <summary>Fills what the files may leave out: base stats, regeneration and skill presentation.</summary>
    public void EnsureDefaults()
    {
        foreach (var definition in Classes.Values)
        {
            definition.BaseStats.TryAdd("MaxHealth", 100f);
            definition.BaseStats.TryAdd("MaxEnergy", 100f);
            definition.ResourceRegen.TryAdd("EnergyRegen", 5f);
        }

        foreach (var skill in Skills.Values)
        {
            skill.Presentation ??= new SkillPresentation();
        }
    }

    private static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)
            ?? throw new JsonException($"{Path.GetFileName(path)} is empty.");

    private sealed class ManifestFile
    {
        public string ContentVersion { get; init; } = string.Empty;
    }
}

public static class GameContentLoader
{
    private static readonly object Gate = new();
    private static string? _loadedDirectory;
    private static string _loadedMessage = string.Empty;

    /// <summary>
    /// Loads a Phase1 folder into <see cref="GameDataCatalog.Shared"/>. Sessions share that
    /// catalog, so loads are serialized and a folder already loaded is not read again (the
    /// definitions are read-only once loaded).
    /// </summary>
    public static bool TryLoadPhase1Content(string directory, out string message)
    {
        var fullPath = Path.GetFullPath(directory);
        lock (Gate)
        {
            if (_loadedDirectory == fullPath)
            {
                message = _loadedMessage;
                return true;
            }

            var loaded = GameDataCatalog.Shared.TryLoadFromDirectory(fullPath, out message);
            GameDataCatalog.Shared.EnsureDefaults();
            if (loaded)
            {
                _loadedDirectory = fullPath;
                _loadedMessage = message;
            }

            return loaded;
        }
    }
}
