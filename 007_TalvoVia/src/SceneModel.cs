using System.Text.Json;
using System.Text.Json.Serialization;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>Where a data-defined scene's three JSON files live.</summary>
public sealed record SceneConfig
{
    /// <summary>rooms.json, sprites.json and objects.json in the assets data folder.</summary>
    public static SceneConfig Default => new()
    {
        RoomsFile = Assets.PathOf(Assets.DataFolderName, "rooms.json"),
        SpritesFile = Assets.PathOf(Assets.DataFolderName, "sprites.json"),
        ObjectsFile = Assets.PathOf(Assets.DataFolderName, "objects.json"),
    };

    public required string RoomsFile { get; init; }
    public required string SpritesFile { get; init; }
    public required string ObjectsFile { get; init; }
}

/// <summary>Reads the scene JSON files (camelCase, case-insensitive).</summary>
public static class SceneJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // A layer's "kind" may stand anywhere in its object.
        AllowOutOfOrderMetadataProperties = true,
    };

    /// <summary>The document in <paramref name="path"/>, or a new empty one when the file does not exist.</summary>
    public static T LoadOrNew<T>(string path) where T : new()
    {
        if (!File.Exists(path)) return new T();
        using FileStream stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options) ?? new T();
    }
}

public sealed class RoomsDocument
{
    public List<RoomDefinition> Rooms { get; init; } = [];
}

public sealed class RoomDefinition
{
    public string Name { get; init; } = "";
    /// <summary>Instances placed at the room root (no layer).</summary>
    public List<InstancePlacement> Instances { get; init; } = [];
    public List<LayerDefinition>? Layers { get; init; }
}

/// <summary>A room layer; the JSON <c>kind</c> names its type.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(TileLayerDefinition), "tiles")]
[JsonDerivedType(typeof(InstanceLayerDefinition), "instances")]
[JsonDerivedType(typeof(GuiLayerDefinition), "gui")]
public abstract class LayerDefinition
{
    public string Id { get; init; } = "";
    public bool Visible { get; init; } = true;
    /// <summary>Added to the depth of every instance on the layer.</summary>
    public int Depth { get; init; }
}

public sealed class InstanceLayerDefinition : LayerDefinition
{
    public List<InstancePlacement> Instances { get; init; } = [];
}

public sealed class GuiLayerDefinition : LayerDefinition
{
    public List<InstancePlacement> Instances { get; init; } = [];
}

public sealed class TileLayerDefinition : LayerDefinition
{
    public string Name { get; init; } = "";
    /// <summary>The tileset sprite id.</summary>
    public string Tileset { get; init; } = "";
    public int TileWidth { get; init; } = 32;
    public int TileHeight { get; init; } = 32;
    public int ChunkSize { get; init; } = 32;
    public List<TileChunkDefinition> Chunks { get; init; } = [];
}

/// <summary>One chunk of a tile layer, at chunk coordinates; its cells use chunk-local coordinates.</summary>
public sealed class TileChunkDefinition
{
    public int X { get; init; }
    public int Y { get; init; }
    public List<TileCellDefinition> Cells { get; init; } = [];
}

public sealed class TileCellDefinition
{
    public int X { get; init; }
    public int Y { get; init; }
    /// <summary>Index into the tileset, row-major; negative means empty.</summary>
    public int Tile { get; init; }
    public int CollisionFlags { get; init; }
}

/// <summary>A stored tile: the tileset index and its collision flags.</summary>
public readonly record struct TileValue(int Tile, int CollisionFlags);

/// <summary>One placed instance of a catalog type.</summary>
public sealed class InstancePlacement
{
    /// <summary>The stable string id; wins over <see cref="InstanceId"/>.</summary>
    public string? Id { get; init; }
    /// <summary>The numeric id of older scene files.</summary>
    public int? InstanceId { get; init; }
    public string Type { get; init; } = "";
    public string? Group { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    /// <summary>Overrides the catalog depth.</summary>
    public int? Depth { get; init; }
    /// <summary>Overrides the catalog sprite.</summary>
    public string? Sprite { get; init; }
    /// <summary>Override the catalog scale.</summary>
    public float? ScaleX { get; init; }
    public float? ScaleY { get; init; }
}

/// <summary>A catalog type: its sprite, depth, solidity and preferred scale.</summary>
public sealed class ObjectDefinition
{
    public string Id { get; init; } = "";
    public string? Sprite { get; init; }
    public int? Depth { get; init; }
    public bool Solid { get; init; } = true;
    public float? ScaleX { get; init; }
    public float? ScaleY { get; init; }
}

/// <summary>The object types of a scene (objects.json).</summary>
public sealed class ObjectCatalog
{
    public List<ObjectDefinition> Objects { get; init; } = [];

    public static ObjectCatalog Load(string path) => SceneJson.LoadOrNew<ObjectCatalog>(path);

    /// <summary>The type with this id (exact match; the first of duplicates), or null.</summary>
    public ObjectDefinition? Get(string type) => Objects.FirstOrDefault(o => string.Equals(o.Id, type, StringComparison.Ordinal));
}

/// <summary>An image entry of the sprite library; an autotile entry is a tileset sheet.</summary>
public sealed class SpriteDefinition
{
    public string Id { get; init; } = "";
    /// <summary>The image file under the images folder.</summary>
    public string File { get; init; } = "";
    public bool AutoTile { get; init; }
}

/// <summary>The sprites of a scene (sprites.json), addressed by id.</summary>
public sealed class SpriteLibrary
{
    public List<SpriteDefinition> Sprites { get; init; } = [];

    public static SpriteLibrary Load(string path) => SceneJson.LoadOrNew<SpriteLibrary>(path);

    /// <summary>The sprite with this id; an id the library does not define names an image file
    /// <c>&lt;id&gt;.png</c>.</summary>
    public SpriteAsset Sprite(string id) => new(Find(id)?.File ?? id + ".png");

    /// <summary>The autotile sheet with this id, or null when the id is not an autotile.</summary>
    public AutoTileAsset? AutoTile(string id) => Find(id) is { AutoTile: true } entry ? new AutoTileAsset(new SpriteAsset(entry.File)) : null;

    private SpriteDefinition? Find(string id) => Sprites.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));
}

/// <summary>What a factory gets to build one placed instance.</summary>
public sealed class SceneObjectContext
{
    public required ObjectDefinition Definition { get; init; }
    public required InstancePlacement Placement { get; init; }
    public required SpriteLibrary Sprites { get; init; }

    /// <summary>Set by a factory that applied the placement's scale itself.</summary>
    public bool ScaleConsumed { get; set; }

    /// <summary>The placement's sprite, else the type's, else the type id.</summary>
    private string SpriteId => Placement.Sprite ?? Definition.Sprite ?? Placement.Type;

    public SpriteAsset Sprite() => Sprites.Sprite(SpriteId);

    public AutoTileAsset? AutoTile() => Sprites.AutoTile(SpriteId);
}

/// <summary>Code factories for catalog types; a type without one spawns as a <see cref="DataObject"/>.</summary>
public sealed class ObjectRegistry
{
    private readonly Dictionary<string, Func<SceneObjectContext, GameObject>> factories = new(StringComparer.Ordinal);

    public void Register(string type, Func<SceneObjectContext, GameObject> factory) => factories[type] = factory;

    public Func<SceneObjectContext, GameObject>? Get(string type) => factories.GetValueOrDefault(type);
}

/// <summary>Scene rules shared by the runtime and tools.</summary>
public static class SceneProtocol
{
    /// <summary>The placement's scale per axis, else the type's, else 1.</summary>
    public static (float X, float Y) ResolveScale(InstancePlacement placement, ObjectDefinition? definition)
        => (placement.ScaleX ?? definition?.ScaleX ?? 1f, placement.ScaleY ?? definition?.ScaleY ?? 1f);
}

public static class InstanceIdentity
{
    /// <summary>The string id of an older scene file's numeric instance id.</summary>
    public static string LegacyId(int instanceId) => $"legacy-{instanceId}";
}

/// <summary>Tile quads for a vertex batch.</summary>
public static class TileMapGeometry
{
    /// <summary>Four vertices per cell.</summary>
    public static int MaxQuadVertices(int cells) => checked(cells * 4);

    /// <summary>Writes one quad per non-empty cell of <paramref name="chunk"/> at <paramref name="offset"/>
    /// and returns the number of vertices written.</summary>
    public static int AppendChunkQuads(Vertex[] vertices, int offset, TileChunkDefinition chunk, int chunkSize,
        int tileWidth, int tileHeight, int tilesetColumns, Color tint)
    {
        int written = 0;
        foreach (TileCellDefinition cell in chunk.Cells)
        {
            if (cell.Tile < 0) continue;
            float x = (chunk.X * chunkSize + cell.X) * (float)tileWidth;
            float y = (chunk.Y * chunkSize + cell.Y) * (float)tileHeight;
            float u = cell.Tile % tilesetColumns * (float)tileWidth;
            float v = cell.Tile / tilesetColumns * (float)tileHeight;
            int i = offset + written;
            vertices[i] = new Vertex(new Vector2f(x, y), tint, new Vector2f(u, v));
            vertices[i + 1] = new Vertex(new Vector2f(x + tileWidth, y), tint, new Vector2f(u + tileWidth, v));
            vertices[i + 2] = new Vertex(new Vector2f(x + tileWidth, y + tileHeight), tint, new Vector2f(u + tileWidth, v + tileHeight));
            vertices[i + 3] = new Vertex(new Vector2f(x, y + tileHeight), tint, new Vector2f(u, v + tileHeight));
            written += 4;
        }
        return written;
    }
}

/// <summary>Fill and loss-ghost rules of the bars.</summary>
public static class BarMath
{
    /// <summary>The fill clamped to 0..1; NaN counts as empty.</summary>
    public static float ClampFill(float value) => float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f);

    /// <summary>The ghost drained toward the fill by <paramref name="drainPerSecond"/>, never below it.</summary>
    public static float TickGhost(float ghost, float fill, float drainPerSecond, float deltaSeconds)
        => ghost <= fill ? fill : Math.Max(fill, ghost - drainPerSecond * Math.Max(0f, deltaSeconds));

    /// <summary>The left <paramref name="fill"/> share of <paramref name="full"/>.</summary>
    public static IntRect CroppedRect(IntRect full, float fill)
        => new(full.Left, full.Top, (int)MathF.Round(full.Width * ClampFill(fill)), full.Height);
}

public enum BlendPreset
{
    Alpha,
    Add,
    Multiply,
    None,
}

public static class BlendPresets
{
    public static BlendMode ToBlendMode(BlendPreset preset) => preset switch
    {
        BlendPreset.Add => BlendMode.Add,
        BlendPreset.Multiply => BlendMode.Multiply,
        BlendPreset.None => BlendMode.None,
        _ => BlendMode.Alpha,
    };
}

/// <summary>How the UI view follows the window size (see <see cref="UiViewMath.Compute"/>).</summary>
public enum UiScaleMode
{
    /// <summary>One UI unit per window pixel.</summary>
    None,
    /// <summary>Uniform scale of the logical size, the view widened to the window's aspect.</summary>
    Expand,
    /// <summary>Uniform scale of the logical size, bars on the unused axis.</summary>
    Letterbox,
}
