/*
 * Draws the arena with SFML: a floor slab, an optional textured floor, an 80-pixel grid, blocks
 * and wall surfaces, all cached and rebuilt only when the match view's arena, layout, material or
 * scenario changes. The constructor loads an optional art catalog and atlas. On each Draw, the
 * cached inputs are compared with the view, the floor is rebuilt at once, and blocks are built as
 * soon as a layout exists; the layers are then drawn back to front. Blocks become catalog sprites
 * when an atlas loaded, otherwise flat shaded rectangles. DisposeSurfaces frees every SFML
 * resource and detaches the engine handlers, so the next Draw rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using BrileTec.Simulation.World;
using Talnodor.TopDown.Aldeto;
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>Environment rendered by the client.</summary>
public sealed class ArenaLayer : GameObject
{
    static readonly Color FloorColor = new(22, 28, 38);
    static readonly Color GridColor = new(43, 53, 68, 112);
    static readonly Color CellColor = new(63, 79, 98, 150);
    static readonly Color CoverColor = new(68, 82, 102);
    static readonly Color PillarColor = new(116, 126, 150);

    readonly IMatchView _view;
    /// <summary>
    /// May be null; the limestone floor and wall branches then fall through to the polish images.
    /// </summary>
    readonly IAssetResolver? _assets = BundledContent.OpenOptional(AppContext.BaseDirectory);
    readonly WorldArtCatalog? _artCatalog;
    readonly string? _atlasPath;
    readonly Sprite? _artAtlas;
    readonly List<RectangleShape> _shadows = new();
    readonly List<RectangleShape> _blocks = new();
    readonly List<RectangleShape> _highlights = new();
    readonly List<Sprite> _worldArt = new();
    RectangleShape? _slab;
    VertexArray? _grid;
    VertexArray? _floorArt;
    Texture? _floorTexture;
    /// <summary>
    /// These four fields hold the inputs of the last build; Draw compares them with the view every
    /// frame to decide whether to rebuild.
    /// </summary>
    string _builtMaterial = string.Empty;
    string _builtScenarioId = string.Empty;
    ArenaGeometry _builtFor;
    object? _builtLayout;
    /// <summary>
    /// False until BuildBlocks succeeds, which needs a non-null layout; reset on every floor
    /// rebuild.
    /// </summary>
    bool _blocksBuilt;
    WallSurfaceLayer? _walls;
    /// <summary>
    /// The engine whose events were hooked on the first Draw, kept so DisposeSurfaces can
    /// unsubscribe from that same instance.
    /// </summary>
    TalvoVia.Game? _lifetime;

    public ArenaLayer(IMatchView view) : base("")
    {
        _view = view;
        Depth = 1000;
        var catalogPath = Path.Combine(AppContext.BaseDirectory, TalvoVia.Assets.Root,
            TalvoVia.Assets.DataFolderName, "world-art.json");
        // Atlas art is enabled only if the catalog loads and its atlas file exists on disk;
        // otherwise _atlasPath and _artAtlas stay null and the code uses plain shapes.
        _artCatalog = WorldArtCatalog.TryLoad(catalogPath);
        if (_artCatalog is not null)
        {
            var atlas = Path.Combine(AppContext.BaseDirectory, TalvoVia.Assets.Root,
                TalvoVia.Assets.ImagesFolderName, _artCatalog.Atlas);
            if (File.Exists(atlas))
            {
                _atlasPath = atlas;
                _artAtlas = Global.GetSprite(_artCatalog.Atlas);
                _artAtlas.Texture.Smooth = true;
            }
        }
    }

    public override void Draw()
    {
        // Hooks close and room-change once per attach; DisposeSurfaces nulls _lifetime, so a later
        // Draw hooks the events again.
        if (_lifetime is null)
        {
            _lifetime = Engine;
            Engine.Closed += DisposeSurfaces;
            Engine.RoomChanged += LeaveRoom;
        }
        // The layout is compared by reference, so a new layout object triggers a rebuild even if
        // its contents match; the scenario id is compared ignoring case.
        if (_slab is null || _grid is null || !_builtFor.Equals(_view.Arena)
            || !ReferenceEquals(_builtLayout, _view.ArenaLayout) || _builtMaterial != MaterialKey
            || !string.Equals(_builtScenarioId, _view.ScenarioId, StringComparison.OrdinalIgnoreCase))
        {
            _builtFor = _view.Arena;
            _builtLayout = _view.ArenaLayout;
            _builtMaterial = MaterialKey;
            _builtScenarioId = _view.ScenarioId;
            // Old shapes are disposed before the lists are cleared so their native SFML resources
            // are freed; the previous wall layer is disposed later by BuildBlocks.
            foreach (var shape in _shadows.Concat(_blocks).Concat(_highlights)) shape.Dispose();
            foreach (var art in _worldArt) art.Dispose();
            _slab?.Dispose();
            _grid?.Dispose();
            _floorArt?.Dispose();
            _shadows.Clear();
            _blocks.Clear();
            _highlights.Clear();
            _worldArt.Clear();
            _blocksBuilt = false;
            BuildFloor(_view.Arena);
        }
        // While the view has no layout, BuildBlocks returns false and is retried on each frame.
        if (!_blocksBuilt) _blocksBuilt = BuildBlocks();
        // Order sets layering: slab, floor texture, grid, then shadows under blocks under
        // highlights, then atlas art, with walls drawn last and on top.
        Engine.Target.Draw(_slab!);
        if (_floorArt is not null && _floorTexture is not null)
            Engine.Target.Draw(_floorArt, new RenderStates(_floorTexture));
        Engine.Target.Draw(_grid!);
        foreach (var shape in _shadows) Engine.Target.Draw(shape);
        foreach (var shape in _blocks) Engine.Target.Draw(shape);
        foreach (var shape in _highlights) Engine.Target.Draw(shape);
        foreach (var art in _worldArt) Engine.Target.Draw(art);
        _walls?.Draw(Engine);
    }

    void BuildFloor(ArenaGeometry arena)
    {
        var rect = WorldView.ArenaRect(arena);
        _slab = new RectangleShape(new Vector2f(rect.Width, rect.Height))
        {
            Position = new Vector2f(rect.Left, rect.Top),
            FillColor = FloorColor,
            OutlineColor = new Color(104, 126, 148, 190),
            OutlineThickness = 2
        };
        var lines = new VertexArray(PrimitiveType.Lines);
        var index = 0;
        // The +0.5 tolerance keeps the far edge line despite float accumulation; every fourth line
        // uses CellColor. Example: width 800 gives lines at offsets 0, 80, …, 800, and the
        // brighter ones fall at 0, 320 and 640.
        for (var x = rect.Left; x <= rect.Left + rect.Width + 0.5f; x += 80f, index++)
        {
            var color = index % 4 == 0 ? CellColor : GridColor;
            lines.Append(new Vertex(new Vector2f(x, rect.Top), color));
            lines.Append(new Vertex(new Vector2f(x, rect.Top + rect.Height), color));
        }
        index = 0;
        for (var y = rect.Top; y <= rect.Top + rect.Height + 0.5f; y += 80f, index++)
        {
            var color = index % 4 == 0 ? CellColor : GridColor;
            lines.Append(new Vertex(new Vector2f(rect.Left, y), color));
            lines.Append(new Vertex(new Vector2f(rect.Left + rect.Width, y), color));
        }
        _grid = lines;
        _floorArt = null;
        // Frees the texture of the previous build before any of the floor sources below creates a
        // new one.
        _floorTexture?.Dispose();
        _floorTexture = null;
        // The catalog floor cell is applied first; a limestone asset or polish image below then
        // replaces it, disposing the texture and quad it just made.
        if (_artCatalog is not null && _atlasPath is not null
            && _artCatalog.ThemeFor(_view.ScenarioId, _view.ScenarioTheme).TryGet("floor", out var floor))
            BuildFloorArt(_atlasPath, floor, rect);
        var polishFloor = Path.Combine(AppContext.BaseDirectory,
            TalvoVia.Assets.Root, TalvoVia.Assets.ImagesFolderName,
            "polish-floor-" + MaterialKey + ".png");
        // MaterialKey is limestone whenever no catalog exists or the theme key is not mapped, so
        // this branch also serves as the default.
        if (MaterialKey == "limestone"
            && _assets?.TryResolve("materials/limestone/floor", out var limestone) == true)
        {
            using var texture = limestone.OpenRead();
            _floorTexture?.Dispose();
            _floorTexture = new Texture(texture) { Repeated = true, Smooth = true };
            _floorTexture.GenerateMipmap();
            _floorArt?.Dispose();
            _floorArt = new VertexArray(PrimitiveType.Quads);
            foreach (var corner in new[]
            {
                new Vector2f(rect.Left, rect.Top),
                new Vector2f(rect.Left + rect.Width, rect.Top),
                new Vector2f(rect.Left + rect.Width, rect.Top + rect.Height),
                new Vector2f(rect.Left, rect.Top + rect.Height)
            })
            {
                // Texture coordinates are twice the screen position, so a repeated texture tiles
                // every half its size in pixels; for example, a 512-texel texture repeats every
                // 256 screen pixels.
                _floorArt.Append(new Vertex(corner, Color.White, corner * 2f));
            }
        }
        else if (File.Exists(polishFloor))
        {
            _floorTexture?.Dispose();
            _floorTexture = new Texture(polishFloor) { Repeated = true, Smooth = true };
            _floorTexture.GenerateMipmap();
            _floorArt?.Dispose();
            _floorArt = new VertexArray(PrimitiveType.Quads);
            foreach (var corner in new[]
            {
                new Vector2f(rect.Left, rect.Top),
                new Vector2f(rect.Left + rect.Width, rect.Top),
                new Vector2f(rect.Left + rect.Width, rect.Top + rect.Height),
                new Vector2f(rect.Left, rect.Top + rect.Height)
            })
            {
                // Tinted grey instead of white, which darkens the polish image.
                _floorArt.Append(new Vertex(corner, new Color(185, 185, 185), corner * 2f));
            }
        }
    }

    /// <summary>Fills the arena with a repeating patch cut from the centre of
    /// one atlas cell.</summary>
    void BuildFloorArt(string atlasPath, WorldArtPart floor, FloatRect rect)
    {
        var source = FloorTiling.RepeatSource(floor.Source);
        // Loads only the source square from the atlas file, so Repeated wraps that patch and not
        // the whole atlas.
        _floorTexture = new Texture(atlasPath, source) { Smooth = true, Repeated = true };
        _floorTexture.GenerateMipmap();
        // Several quads sharing one NON-repeating texture would make every extra
        // quad clamp to a single texel. Repeated UVs in texel units keep the cell
        // native size while letting one quad cover the whole floor.
        var extent = FloorTiling.TexelExtent(rect, source);
        var art = new VertexArray(PrimitiveType.Quads);
        art.Append(new Vertex(new Vector2f(rect.Left, rect.Top), new Vector2f(0, 0)));
        art.Append(new Vertex(new Vector2f(rect.Left + rect.Width, rect.Top), new Vector2f(extent.X, 0)));
        art.Append(new Vertex(new Vector2f(rect.Left + rect.Width, rect.Top + rect.Height), extent));
        art.Append(new Vertex(new Vector2f(rect.Left, rect.Top + rect.Height), new Vector2f(0, extent.Y)));
        _floorArt = art;
    }

    bool BuildBlocks()
    {
        var layout = _view.ArenaLayout;
        // Returning false leaves _blocksBuilt unset so Draw tries again next frame.
        if (layout is null) return false;
        var arena = _view.Arena;
        _walls?.Dispose();
        _walls = new WallSurfaceLayer(new WorldProjection(32f));
        var polishWall = Path.Combine(AppContext.BaseDirectory,
            TalvoVia.Assets.Root, TalvoVia.Assets.ImagesFolderName,
            "polish-wall-" + MaterialKey + ".png");
        // The "wall" and "low" keys registered here match the tags given to the blocks below; both
        // use the same image.
        if (MaterialKey == "limestone" && _assets is not null)
        {
            _walls.AddMaterial("wall", _assets, "materials/limestone/wall");
            _walls.AddMaterial("low", _assets, "materials/limestone/wall");
        }
        else if (File.Exists(polishWall))
        {
            _walls.AddMaterial("wall", polishWall);
            _walls.AddMaterial("low", polishWall);
        }
        // Full walls and decorative walls are filtered by arena containment; doors go to the wall
        // layer unfiltered, as a separate set of rects.
        var blocks = layout.Walls.Where(b => arena.Contains(b.Center.X, b.Center.Z, 2f))
                .Select(b => new WallSurfaceBlock(Surface(b.Center, b.Size), "wall"))
            .Concat(layout.DecorativeWalls
                    .Where(b => arena.Contains(b.Center.X, b.Center.Z, 2f))
                .Select(b => new WallSurfaceBlock(Surface(b.Center, b.Size), "low")));
        _walls.SetGeometry(
            blocks,
            layout.Doors.Select(d => Surface(d.Center, d.Size)));
        // With an atlas, cover, pillars and doors become sprites; otherwise they fall back to
        // shaded rectangles. Both paths return true, so nothing is rebuilt until Draw resets the
        // flag.
        if (_artCatalog is not null && _artAtlas is not null)
        {
            BuildArtBlocks(layout, arena);
            return true;
        }

        foreach (var b in layout.CoverProps) Add(b.Center, b.Size, CoverColor, arena);
        foreach (var b in layout.Pillars) Add(b.Center, b.Size, PillarColor, arena);
        foreach (var d in layout.Doors) Add(d.Center, d.Size, CoverColor, arena);
        return true;
    }

    void BuildArtBlocks(ArenaLayout layout, ArenaGeometry arena)
    {
        var theme = _artCatalog!.ThemeFor(_view.ScenarioId, _view.ScenarioTheme);
        // Under the crossroads theme, cover props take the "tree" part in place of "cover".
        var tree = _artCatalog.ThemeKeyFor(_view.ScenarioId, _view.ScenarioTheme)
            .Equals("crossroads", StringComparison.OrdinalIgnoreCase);

        foreach (var block in layout.CoverProps)
            AddArt(block.Center, block.Size, tree ? "tree" : "cover", theme, arena, false);
        foreach (var block in layout.Pillars)
            AddArt(block.Center, block.Size, "pillar", theme, arena, false);
        foreach (var door in layout.Doors)
            AddArt(door.Center, door.Size, "door", theme, arena, true);
    }

    /// <summary>
    /// Evaluated on every access. With no catalog the switch sees null and picks limestone, as it
    /// does for any key not listed.
    /// </summary>
    string MaterialKey => _artCatalog?.ThemeKeyFor(_view.ScenarioId, _view.ScenarioTheme) switch
    {
        "fortress" => "slate",
        "crossroads" => "moss",
        "foundry" => "basalt",
        _ => "limestone"
    };

    /// <summary>
    /// Projects a box onto the X–Z plane as its top-left corner and size, dropping Y; for example,
    /// center (10, _, 4) and size (2, _, 6) give (9, 1, 2, 6).
    /// </summary>
    static SurfaceRect Surface(Stride.Core.Mathematics.Vector3 center, Stride.Core.Mathematics.Vector3 size)
        => new(center.X - size.X / 2, center.Z - size.Z / 2, size.X, size.Z);

    /// <summary>
    /// The room name is ignored; any room change frees everything.
    /// </summary>
    void LeaveRoom(string room) => DisposeSurfaces();

    /// <summary>
    /// Leaves the _built fields unchanged, but with _slab nulled the next Draw still takes the
    /// rebuild branch, which also resets _blocksBuilt.
    /// </summary>
    void DisposeSurfaces()
    {
        var game = _lifetime;
        if (game is not null)
        {
            game.Closed -= DisposeSurfaces;
            game.RoomChanged -= LeaveRoom;
            _lifetime = null;
        }
        _walls?.Dispose(); _walls = null;
        _floorTexture?.Dispose(); _floorTexture = null;
        foreach (var shape in _shadows.Concat(_blocks).Concat(_highlights)) shape.Dispose();
        foreach (var art in _worldArt) art.Dispose();
        _shadows.Clear(); _blocks.Clear(); _highlights.Clear(); _worldArt.Clear();
        _floorArt?.Dispose(); _floorArt = null;
        _grid?.Dispose(); _grid = null;
        _slab?.Dispose(); _slab = null;
    }

    void AddArt(Stride.Core.Mathematics.Vector3 center, Stride.Core.Mathematics.Vector3 size,
        string role, WorldArtTheme theme, ArenaGeometry arena, bool tiled)
    {
        // A block outside the arena, or a role missing from the theme, adds nothing, not even a
        // shadow.
        if (!arena.Contains(center.X, center.Z, 2f) || !theme.TryGet(role, out var part)) return;
        // Sizes are clamped to at least 0.2 world units before conversion, so flat boxes still get
        // a visible rect.
        var width = WorldView.ToPixels(MathF.Max(0.2f, size.X));
        var height = WorldView.ToPixels(MathF.Max(0.2f, size.Z));
        var screen = WorldView.ToScreen(center.X, center.Z);
        var left = screen.X - width * 0.5f;
        var top = screen.Y - height * 0.5f;

        _shadows.Add(new RectangleShape(new Vector2f(width, height))
        {
            Position = new Vector2f(left + 4, top + 6),
            FillColor = new Color(4, 7, 12, 105)
        });
        if (tiled)
        {
            // Tile length is twice the short side but no less than 24 pixels; a 200 by 20 door
            // gives 40-pixel tiles, five of them.
            AddTiled(_worldArt, part, left, top, width, height, MathF.Max(24f, MathF.Min(width, height) * 2f));
            return;
        }

        AddSpriteExact(_worldArt, part, left, top, width, height, false);
    }

    void AddTiled(List<Sprite> destination, WorldArtPart part, float left, float top, float width, float height, float tilePixels)
    {
        var longAxisIsHorizontal = width >= height;
        var length = longAxisIsHorizontal ? width : height;
        // Tiles are rounded up and the stride shrinks to fill the length exactly. For example, 210
        // pixels at 40 per tile gives six tiles of 35; the divisor is floored at 1 and the count
        // at 1.
        var tiles = Math.Max(1, (int)MathF.Ceiling(length / MathF.Max(1f, tilePixels)));
        var stride = length / tiles;
        for (var i = 0; i < tiles; i++)
        {
            var x = longAxisIsHorizontal ? left + stride * i : left;
            var y = longAxisIsHorizontal ? top : top + stride * i;
            var w = longAxisIsHorizontal ? stride : width;
            var h = longAxisIsHorizontal ? height : stride;
            AddSpriteExact(destination, part, x, y, w, h, true);
        }
    }

    /// <summary>Draws a frame into an exact screen rect. A frame whose long
    /// axis opposes the block's rotates ninety degrees, so a wall frame drawn
    /// as a pillar keeps its native thickness rather than being squashed.</summary>
    void AddSpriteExact(List<Sprite> destination, WorldArtPart part,
        float left, float top, float width, float height, bool rotateToLongAxis)
    {
        var sprite = new Sprite(_artAtlas!.Texture) { TextureRect = part.Source };
        // SFML rotates clockwise about the top-left origin, so the origin is moved to the rect's
        // top-right and the frame's width axis then runs downward. For example, a 20 by 100 rect
        // with a 64 by 16 frame scales by (100/64, 20/16).
        if (rotateToLongAxis && height > width)
        {
            sprite.Position = new Vector2f(left + width, top);
            sprite.Rotation = 90;
            sprite.Scale = new Vector2f(height / part.Width, width / part.Height);
        }
        else
        {
            sprite.Position = new Vector2f(left, top);
            sprite.Scale = new Vector2f(width / part.Width, height / part.Height);
        }
        destination.Add(sprite);
    }

    /// <summary>
    /// True when any edge lies within 0.75 world units of the arena boundary or beyond it; for
    /// example, with center X 0, half extent 10 and a wall at 9.5 of size 1, the right edge 10 is
    /// at least 9.25.
    /// </summary>
    internal static bool IsOuterWall(Stride.Core.Mathematics.Vector3 center,
        Stride.Core.Mathematics.Vector3 size, ArenaGeometry arena)
    {
        var left = center.X - size.X * .5f;
        var right = center.X + size.X * .5f;
        var back = center.Z - size.Z * .5f;
        var front = center.Z + size.Z * .5f;
        return left <= arena.CenterX - arena.HalfExtentX + .75f
               || right >= arena.CenterX + arena.HalfExtentX - .75f
               || back <= arena.CenterZ - arena.HalfExtentZ + .75f
               || front >= arena.CenterZ + arena.HalfExtentZ - .75f;
    }

    void Add(Stride.Core.Mathematics.Vector3 center, Stride.Core.Mathematics.Vector3 size, Color color, ArenaGeometry arena)
    {
        // Fallback shape path: a darker shadow offset (5, 7), the outlined block, and a 2-pixel
        // highlight strip along the top edge.
        if (!arena.Contains(center.X, center.Z, 2f)) return;
        var width = WorldView.ToPixels(MathF.Max(0.2f, size.X));
        var height = WorldView.ToPixels(MathF.Max(0.2f, size.Z));
        var screen = WorldView.ToScreen(center.X, center.Z);
        var position = new Vector2f(screen.X - width * .5f, screen.Y - height * .5f);
        _shadows.Add(new RectangleShape(new Vector2f(width, height)) { Position = position + new Vector2f(5, 7), FillColor = new Color(4, 7, 12, 145) });
        _blocks.Add(new RectangleShape(new Vector2f(width, height))
        {
            Position = position,
            FillColor = color,
            OutlineColor = new Color(18, 24, 34, 210),
            OutlineThickness = 1.5f
        });
        // Inset by 1.5 on each side, the strip is 3 pixels narrower than the block but never under
        // 1 pixel.
        _highlights.Add(new RectangleShape(
            new Vector2f(MathF.Max(1, width - 3), 2f))
        {
            Position = position + new Vector2f(1.5f, 1.5f),
            FillColor = new Color(220, 232, 244, 55)
        });
    }
}
