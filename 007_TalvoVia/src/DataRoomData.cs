using System.Linq;

namespace TalvoVia;

/// <summary>
/// A <see cref="RoomData"/> whose rooms are defined as data (rooms + sprite + object JSON) and
/// resolved through the shared registry: code builds only the types it registered with a factory,
/// every other type spawns as a <see cref="DataObject"/>.
/// </summary>
public class DataRoomData : RoomData
{
    private RoomsDocument document;
    private SpriteLibrary sprites;
    private ObjectCatalog objects;
    private readonly ObjectRegistry registry;
    private readonly List<string> roomNames;

    public DataRoomData(RoomsDocument rooms, SpriteLibrary sprites, ObjectCatalog objects, ObjectRegistry registry)
    {
        // A null document becomes an empty one, so the room list is empty.
        document = rooms ?? new RoomsDocument();
        this.sprites = sprites;
        this.objects = objects;
        this.registry = registry;
        // Blank names are left out of GetRooms.
        roomNames = [.. document.Rooms.Select(r => r.Name).Where(name => !string.IsNullOrWhiteSpace(name))];
        // This is a process-wide flag, as in SceneData.
        Assets.UsePlaceholderForMissingImages = true;
    }

    /// <summary>The data locations used by <see cref="ReloadContent"/>; <c>null</c> for
    /// instances built directly from parsed documents.</summary>
    public SceneConfig? ReloadConfig { get; init; }

    public static DataRoomData Load(ObjectRegistry registry, SceneConfig? config = null)
    {
        config ??= SceneConfig.Default;
        return new DataRoomData(
            SceneJson.LoadOrNew<RoomsDocument>(config.RoomsFile),
            SpriteLibrary.Load(config.SpritesFile),
            ObjectCatalog.Load(config.ObjectsFile),
            registry)
        {
            ReloadConfig = config,
        };
    }

    /// <inheritdoc />
    public override bool ReloadContent()
    {
        // Without ReloadConfig, a reload reads the default locations, even when the instance was
        // built from parsed documents.
        var config = ReloadConfig ?? SceneConfig.Default;
        document = SceneJson.LoadOrNew<RoomsDocument>(config.RoomsFile);
        sprites = SpriteLibrary.Load(config.SpritesFile);
        objects = ObjectCatalog.Load(config.ObjectsFile);
        // The list is refilled in place, so a list returned earlier by GetRooms shows the reloaded
        // names.
        roomNames.Clear();
        roomNames.AddRange(document.Rooms.Select(r => r.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        return true;
    }

    public override IReadOnlyList<string> GetRooms() => roomNames;

    public override void SetDesign(string roomName)
    {
        var room = document.Rooms.FirstOrDefault(r =>
            string.Equals(r.Name, roomName, StringComparison.OrdinalIgnoreCase));
        if (room is null)
        {
            Log.Warn($"Room '{roomName}' is not defined in the scene data.");
            return;
        }
        // Instances spawn into this RoomData.
        SceneSpawner.Spawn(this, room, sprites, objects, registry);
    }

    public RoomDefinition? Room(string roomName) =>
        document.Rooms.FirstOrDefault(r => string.Equals(r.Name, roomName, StringComparison.OrdinalIgnoreCase));
}
