/*
 * Converts content-pack JSON text to and from ContentPack objects through one shared options set,
 * so file loading, string parsing and serialization follow the same rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Aldeto.Bridge.Content;

/// <summary>
/// Deserializer for <c>aldeto.content-pack/1.0</c> — mirrors Godot's
/// <c>ContentPackIngest.ParseObject</c>.
/// </summary>
public static class ContentPackReader
{
    /// <summary>
    /// Web defaults give camelCase names; reads accept comments, trailing commas and any name
    /// casing, while writes omit null properties and indent.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public static ContentPack Parse(string json)
    {
        // A JSON document of literal null becomes an InvalidDataException instead of a null
        // result.
        return JsonSerializer.Deserialize<ContentPack>(json, JsonOptions)
            ?? throw new InvalidDataException("Content-pack JSON deserialized to null.");
    }

    public static ContentPack LoadFile(string path)
    {
        return Parse(File.ReadAllText(path));
    }

    public static string Serialize(ContentPack pack)
    {
        return JsonSerializer.Serialize(pack, JsonOptions);
    }
}
