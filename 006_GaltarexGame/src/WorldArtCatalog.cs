using System.Text.Json;
using SFML.Graphics;

namespace Galtarex.Game;

/// <summary>One rectangle of the world-art atlas.</summary>
public readonly record struct WorldArtPart(IntRect Source)
{
    public int Width => Source.Width;
    public int Height => Source.Height;
}

/// <summary>
/// The world-art catalog (Data/world-art.json): the atlas image, the floor theme of each scenario (by id or by
/// its theme name), and the atlas rectangles of palette icons and traps, each as [x, y, width, height].
/// </summary>
public sealed class WorldArtCatalog
{
    private readonly Dictionary<string, string> _themes;
    private readonly Dictionary<string, WorldArtPart> _palette;
    private readonly Dictionary<string, WorldArtPart> _traps;

    private WorldArtCatalog(string atlas, Dictionary<string, string> themes,
        Dictionary<string, WorldArtPart> palette, Dictionary<string, WorldArtPart> traps)
    {
        Atlas = atlas;
        _themes = themes;
        _palette = palette;
        _traps = traps;
    }

    /// <summary>The atlas file, under the Images folder.</summary>
    public string Atlas { get; }

    /// <summary>Null when the file is missing or not a catalog.</summary>
    public static WorldArtCatalog? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = document.RootElement;
            if (!root.TryGetProperty("atlas", out var atlas) || atlas.GetString() is not { Length: > 0 } atlasName)
                return null;
            var themes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("themes", out var themeMap))
                foreach (var theme in themeMap.EnumerateObject())
                    themes[theme.Name] = theme.Value.GetString() ?? string.Empty;
            return new WorldArtCatalog(atlasName, themes, Parts(root, "palette"), Parts(root, "traps"));
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The floor theme for a scenario: by its id first, then by its own theme name; null when neither is listed.</summary>
    public string? ThemeKeyFor(string? scenarioId, string? theme)
    {
        if (scenarioId is not null && _themes.TryGetValue(scenarioId, out var byId)) return byId;
        if (theme is not null && _themes.TryGetValue(theme, out var byTheme)) return byTheme;
        return null;
    }

    public bool TryPalette(string key, out WorldArtPart part) => _palette.TryGetValue(key, out part);

    public bool TryTrap(string kind, out WorldArtPart part) => _traps.TryGetValue(kind, out part);

    private static Dictionary<string, WorldArtPart> Parts(JsonElement root, string name)
    {
        var parts = new Dictionary<string, WorldArtPart>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty(name, out var map))
            foreach (var entry in map.EnumerateObject())
            {
                var r = entry.Value.EnumerateArray().Select(value => value.GetInt32()).ToArray();
                if (r.Length == 4 && r[2] > 0 && r[3] > 0) parts[entry.Name] = new WorldArtPart(new IntRect(r[0], r[1], r[2], r[3]));
            }
        return parts;
    }
}
