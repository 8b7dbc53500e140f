/*
 * Builds an id-to-name map once, on first use, by walking every creature JSON file under
 * GameData/Phase1 in the base directory. Resolve returns localized text from Loc.Content with the
 * file's name as a fallback, or the unknown-unit text for ids not in the map.
 */
using System.Text.Json;

namespace Galtarex.Game;

/// <summary>
/// Presentation names live with Content's creature records. This bridge is the
/// one place runtime UI may translate a content id without importing authority.
/// </summary>
internal static class CreatureNames
{
    /// <summary>
    /// Lazy runs Load only once and keeps the map for the life of the process, so changes to the
    /// files after the first lookup are not seen.
    /// </summary>
    private static readonly Lazy<Dictionary<int, string>> Names = new(Load);
    internal static string Resolve(int id) => !Names.Value.TryGetValue(id, out var name)
        ? Loc.T("unit.unknown") : Loc.Content($"content.creature.{id}.name", name);

    /// <summary>
    /// Scans the Content-owned Phase 1 JSON bundle for id+name, avoiding a
    /// Game→Content project edge while still using the data files as truth.
    /// </summary>
    private static Dictionary<int, string> Load()
    {
        var names = new Dictionary<int, string>();
        var directory = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        // If the folder is missing, the map is empty and every Resolve returns the unknown-unit
        // text.
        if (!Directory.Exists(directory)) return names;
        // Searches every subfolder for any file whose name contains "creature" and ends in .json.
        foreach (var file in Directory.EnumerateFiles(directory, "*creature*.json", SearchOption.AllDirectories))
        {
            try
            {
                // Allows comments and trailing commas. A file that cannot be read or parsed is
                // skipped silently, and the remaining files still load.
                using var document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                Visit(document.RootElement, names);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        return names;
    }

    /// <summary>
    /// Recursively finds any object, at any depth, that has a numeric id and a non-blank name or
    /// displayName, with property names matched regardless of case. Children are visited before the
    /// parent stores its own pair, so for {"id":3,"name":"A","x":{"id":3,"name":"B"}} the child
    /// stores B and then the parent overwrites it with A. Across files, the last one enumerated
    /// wins.
    /// </summary>
    private static void Visit(JsonElement value, Dictionary<int, string> names)
    {
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray()) Visit(child, names);
        if (value.ValueKind != JsonValueKind.Object) return;
        int? id = null;
        string? name = null;
        foreach (var property in value.EnumerateObject())
        {
            // A fractional id or one outside the int range fails TryGetInt32, so that object is
            // ignored.
            if (property.Name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var number))
                id = number;
            if ((property.Name.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                 property.Name.Equals("displayName", StringComparison.OrdinalIgnoreCase)) &&
                property.Value.ValueKind == JsonValueKind.String)
                name = property.Value.GetString();
            if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) Visit(property.Value, names);
        }
        if (id is { } value_ && !string.IsNullOrWhiteSpace(name)) names[value_] = name;
    }
}
