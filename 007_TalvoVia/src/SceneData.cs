/*
 * Loads the sprite library, object catalog and rooms document, then spawns a named room into a
 * RoomData through SceneSpawner. SceneSpawner walks a room's root instances first, then the
 * instances of each visible instance or gui layer in list order. It builds each one through the
 * type's registered factory or as a DataObject, tags it with scene id, type, group and layer, and
 * places it with the combined depth. Tile layers are only exposed through TileLayers and are never
 * spawned.
 */
using System.Linq;
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// Loads a scene from separated, human-editable JSON: sprites (<c>SpriteLibrary</c>), layered
/// object definitions (<c>ObjectCatalog</c>) and rooms (<c>RoomsDocument</c>). Pure data; the
/// core in <see cref="SceneSpawner"/> does the spawning.
/// </summary>
public sealed class SceneData
{
    public SpriteLibrary Sprites { get; }
    public ObjectCatalog Objects { get; }
    public RoomsDocument Rooms { get; }

    private SceneData(SpriteLibrary sprites, ObjectCatalog objects, RoomsDocument rooms)
    {
        Sprites = sprites;
        Objects = objects;
        Rooms = rooms;
        // Sets a static flag on Assets, so the setting outlasts this instance and applies to all
        // later asset loads.
        Assets.UsePlaceholderForMissingImages = true;
    }

    /// <summary>Loads the scene from the given config (defaults to <see cref="SceneConfig.Default"/>).</summary>
    public static SceneData Load(SceneConfig? config = null)
    {
        // A null config falls back to the default locations.
        config ??= SceneConfig.Default;
        return new SceneData(
            SpriteLibrary.Load(config.SpritesFile),
            ObjectCatalog.Load(config.ObjectsFile),
            SceneJson.LoadOrNew<RoomsDocument>(config.RoomsFile));
    }

    /// <summary>
    /// Matches names case-insensitively; with duplicate names the first room in the document wins.
    /// </summary>
    public RoomDefinition? Room(string roomName) =>
        Rooms.Rooms.FirstOrDefault(r => string.Equals(r.Name, roomName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Spawns a named room's instances into a <see cref="RoomData"/>.</summary>
    public void Spawn(RoomData target, string roomName, ObjectRegistry registry)
    {
        var room = Room(roomName);
        if (room is null)
        {
            // An unknown room only logs a warning and spawns nothing; no exception reaches the
            // caller.
            Log.Warn($"Room '{roomName}' is not defined in the scene data.");
            return;
        }
        SceneSpawner.Spawn(target, room, Sprites, Objects, registry);
    }
}

/// <summary>The core of scene spawning; unit-testable without a game window.</summary>
public static class SceneSpawner
{
    /// <summary>
    /// Spawns a room's root instances plus every visible instance-layer and gui-layer instance into
    /// the target. Instances are created code-first by their catalog type's registered factory; a type
    /// with no factory spawns as a <see cref="DataObject"/>. Tile layers are consumed by later phases.
    /// </summary>
    public static void Spawn(RoomData target, RoomDefinition room, SpriteLibrary sprites,
        ObjectCatalog objects, ObjectRegistry registry)
    {
        foreach (var (placement, layerId, layerDepth) in Placements(room))
        {
            var instance = Build(placement, sprites, objects, registry);
            // Build returns null only when a factory threw; that one instance is skipped and the
            // room continues.
            if (instance == null) continue;

            // A string Id takes precedence; otherwise a legacy numeric InstanceId is converted;
            // with neither, the scene id stays null.
            instance.SceneInstanceId = placement.Id is not null
                ? placement.Id
                : (placement.InstanceId is { } legacy ? InstanceIdentity.LegacyId(legacy) : null);
            instance.SceneTypeId = placement.Type;
            instance.SceneGroup = placement.Group;
            instance.SceneLayerId = layerId;
            // The checked sum throws OverflowException on int overflow. For example, type depth
            // 100 on a layer at depth 32700 gives 32800, above short.MaxValue, so the range check
            // below throws InvalidDataException.
            var resolvedDepth = checked(ResolveDepth(placement, objects) + layerDepth);
            if (resolvedDepth is < short.MinValue or > short.MaxValue)
            {
                throw new InvalidDataException(
                    $"Resolved depth {resolvedDepth} for instance '{placement.Id ?? placement.Type}' " +
                    $"is outside the supported range {short.MinValue}..{short.MaxValue}.");
            }
            // The short cast cannot truncate because the range was checked just above.
            target.PutSceneInstance(instance, new Vector2f(placement.X, placement.Y),
                (short)resolvedDepth, placement.InstanceId);
        }
    }

    /// <summary>All tile-layer definitions ready for runtime rendering, optionally including hidden
    /// layers for tools which want the complete authored model.</summary>
    public static IReadOnlyList<TileLayerDefinition> TileLayers(RoomDefinition room, bool includeHidden = false)
    {
        ArgumentNullException.ThrowIfNull(room);
        // A room with no layer list yields an empty result; hidden tile layers are dropped unless
        // includeHidden is set.
        return room.Layers is null
            ? []
            : room.Layers.OfType<TileLayerDefinition>()
                .Where(layer => includeHidden || layer.Visible)
                .ToArray();
    }

    private static IEnumerable<(InstancePlacement Placement, string? LayerId, int LayerDepth)> Placements(
        RoomDefinition room)
    {
        // Root instances have no layer id and no layer depth offset.
        foreach (var placement in room.Instances)
            yield return (placement, null, 0);
        if (room.Layers is null) yield break;
        foreach (var layer in room.Layers.Where(layer => layer.Visible))
        {
            // Layer kinds other than instance and gui layers, such as tile layers, contribute no
            // placements.
            var placements = layer is InstanceLayerDefinition instance
                ? instance.Instances
                : layer is GuiLayerDefinition gui
                    ? gui.Instances
                    : [];
            foreach (var placement in placements)
                yield return (placement, layer.Id, layer.Depth);
        }
    }

    /// <summary>
    /// Precedence is placement depth, then catalog depth, then 0.
    /// </summary>
    internal static int ResolveDepth(InstancePlacement placement, ObjectCatalog objects) =>
        placement.Depth ?? objects.Get(placement.Type)?.Depth ?? 0;

    /// <summary>
    /// With no sprite on the placement or catalog entry, the type id itself is used as the sprite
    /// id.
    /// </summary>
    internal static string ResolveSpriteId(InstancePlacement placement, ObjectCatalog objects) =>
        placement.Sprite ?? objects.Get(placement.Type)?.Sprite ?? placement.Type;

    internal static (float X, float Y) ResolveScale(InstancePlacement placement, ObjectCatalog objects) =>
        SceneProtocol.ResolveScale(placement, objects.Get(placement.Type));

    private static GameObject? Build(InstancePlacement placement, SpriteLibrary sprites,
        ObjectCatalog objects, ObjectRegistry registry)
    {
        var definition = objects.Get(placement.Type) ?? new ObjectDefinition
        {
            Id = placement.Type,
            Sprite = placement.Type,
        };
        var factory = registry.Get(placement.Type);
        var context = new SceneObjectContext { Definition = definition, Placement = placement, Sprites = sprites };
        GameObject instance;
        if (factory is not null)
        {
            try { instance = factory(context); }
            catch (Exception e)
            {
                Log.Warn($"Object factory for '{placement.Type}' threw ({e.Message}); skipping this instance.");
                return null;
            }
        }
        else
        {
            // An autotile resolved by the context is used in preference to a plain sprite.
            var autoTile = context.AutoTile();
            instance = autoTile is null
                ? new DataObject(context.Sprite(), definition.Solid) { TypeId = placement.Type }
                : new DataObject(autoTile, definition.Solid) { TypeId = placement.Type };
        }
        ApplyScalePreference(instance, placement, definition, context);
        return instance;
    }

    private static void ApplyScalePreference(GameObject instance, InstancePlacement placement,
        ObjectDefinition definition, SceneObjectContext context)
    {
        // Skips when the factory already marked the scale as consumed, so scale is not applied
        // twice.
        if (instance is null || context.ScaleConsumed) return;
        var (scaleX, scaleY) = SceneProtocol.ResolveScale(placement, definition);
        // A scale of (1, 1) is a no-op.
        if (scaleX == 1f && scaleY == 1f) return;
        // Autotile instances do not take a scale; it is ignored with a warning.
        if (instance.TileAsset is not null)
        {
            Log.Warn($"Instance '{placement.Id ?? placement.Type}' has a scale preference but uses an autotile; scale is ignored.");
            return;
        }
        instance.ApplyScenePreferredScale(scaleX, scaleY);
    }
}
