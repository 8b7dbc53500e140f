/*
 * Maps integer creature ids to names, built once on first use from every JSON file whose name
 * contains "creature" anywhere below GameData/Phase1 in the application folder. Load parses each
 * file leniently and passes its root to Visit, which walks arrays and objects recursively and
 * records each object holding both an integer id and a non-blank name. Resolve falls back to
 * "Creature" for unknown ids, including when the folder is missing.
 */
using System.Text.Json;

namespace Galtarex.Game;

/// <summary>
/// Creature names read from the game's creature JSON files.
/// </summary>
internal static class CreatureNames
{
    /// <summary>
    /// Lazy defers the directory scan until the first Resolve and keeps the result for later calls.
    /// </summary>
    private static readonly Lazy<Dictionary<int, string>> Names = new(Load);

    internal static string Resolve(int id) =>
        Names.Value.GetValueOrDefault(id, "Creature");

    private static Dictionary<int, string> Load()
    {
        var names = new Dictionary<int, string>();
        string root = Path.Combine(AppContext.BaseDirectory, "GameData", "Phase1");
        if (!Directory.Exists(root))
            return names;
        foreach (string file in Directory.EnumerateFiles(
                     root, "*creature*.json", SearchOption.AllDirectories))
        {
            try
            {
                using var document = JsonDocument.Parse(
                    File.ReadAllText(file), new JsonDocumentOptions
                    {
                        CommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true,
                    });
                Visit(document.RootElement, names);
            }
            catch (Exception error) when (error is IOException or JsonException) { }
        }
        return names;
    }

    private static void Visit(
        JsonElement value, Dictionary<int, string> names)
    {
        // Array items are visited, then the method falls through and returns at the object check.
        if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in value.EnumerateArray())
                Visit(item, names);
        if (value.ValueKind is not JsonValueKind.Object)
            return;
        int? id = null;
        string? name = null;
        // When an object has several matching properties the last one wins, so a displayName after
        // a name replaces it; ids that are fractional or outside int range fail TryGetInt32 and
        // are ignored.
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (property.Name.Equals("id", StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind is JsonValueKind.Number &&
                property.Value.TryGetInt32(out int parsed))
                id = parsed;
            if ((property.Name.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                 property.Name.Equals("displayName", StringComparison.OrdinalIgnoreCase)) &&
                property.Value.ValueKind is JsonValueKind.String)
                name = property.Value.GetString();
            // Nested objects are recorded before their parent, so a parent with the same id
            // overwrites a child's name, and later files overwrite earlier ones.
            if (property.Value.ValueKind is JsonValueKind.Object or
                JsonValueKind.Array)
                Visit(property.Value, names);
        }
        if (id is int resolvedId && !string.IsNullOrWhiteSpace(name))
            names[resolvedId] = name;
    }
}
