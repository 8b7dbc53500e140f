/*
 * Draws the arena floor and walls and places invisible solid blockers over the wall footprint.
 * Each Loop reads the layout, bounds and material through the supplied delegates and rebuilds
 * everything when any of them differs from what was last built. On each new snapshot tick it
 * collects the positions of living players and agents and passes them to every door presentation.
 * Draw layers a fallback rectangle, the optional textured floor and grid, procedural decals, the
 * wall layer and the door leaves. The first Loop subscribes to engine room-change and close
 * events, and either event disposes the surface.
 */
using TalvoVia;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Talnodor;
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using SFML.Graphics;
using SFML.System;
using Stride.Core.Mathematics;
using Color = SFML.Graphics.Color;
namespace Talnodor.TopDown.ElvoLin;

/// <summary>Aldeto arena surface: tiled floor detail, material wall sides, door leaves, and solid wall occluders.</summary>
public class AldetoArenaSurface : GameObject, IDisposable
{
    /// <summary>
    /// These sources are polled on every Loop, so the caller can change layout, snapshot, bounds or
    /// material at any time without notifying this object.
    /// </summary>
    private readonly Func<ArenaLayout?> _layout;
    private readonly Func<WorldStateSnapshot?> _snapshot;
    private readonly Func<SurfaceRect> _bounds;
    private readonly Func<string> _material;
    private readonly IAssetResolver? _assets;
    private readonly WorldProjection _projection;
    private readonly bool _showGrid;
    private readonly VertexArray _grid = new(PrimitiveType.Lines);
    private readonly List<SurfaceOccluder> _occluders = [];
    private readonly List<DoorPresentation> _doors = [];
    private readonly List<Vector2> _probes = [];
    private readonly List<(Vector2f Position, Color Color, float Radius)> _decals = [];
    private readonly RectangleShape _leaf = new() { FillColor = new(130, 88, 49), OutlineColor = new(65, 48, 35), OutlineThickness = .7f };
    private readonly CircleShape _decal = new(3, 5);
    private readonly RectangleShape _fallback = new() { FillColor = new(77, 83, 75) };
    private FloorSurfaceLayer? _floor;
    private WallSurfaceLayer? _walls;
    /// <summary>
    /// The layout, bounds and material of the last Rebuild, compared in Loop to decide whether a
    /// rebuild is needed.
    /// </summary>
    private ArenaLayout? _builtLayout;
    private SurfaceRect _builtBounds;
    private string _builtMaterial = "";
    /// <summary>
    /// The tick whose probes were last sent to the doors; -1 matches no tick, so the next snapshot
    /// always updates the doors.
    /// </summary>
    private int _probeTick = -1;
    private bool _attached, _disposed;

    public AldetoArenaSurface(Func<ArenaLayout?> layout, Func<WorldStateSnapshot?> snapshot, Func<SurfaceRect> bounds, Func<string> material, float pixelsPerMetre = 32, bool showGrid = false) : base("", false)
    {
        _layout = layout; _snapshot = snapshot; _bounds = bounds; _material = material; _projection = new(pixelsPerMetre); _showGrid = showGrid;
        _assets = BundledContent.OpenOptional(AppContext.BaseDirectory);
        // A fixed depth of 1000 for this background object.
        Depth = 1000;
    }

    public override void Loop()
    {
        if (_disposed) return;
        // The engine events are subscribed only once, on the first Loop; Dispose unsubscribes only
        // when this flag is set.
        if (!_attached) { Engine.RoomChanged += Leave; Engine.Closed += Dispose; _attached = true; }
        SurfaceRect bounds = _bounds(); string material = _material(); ArenaLayout? layout = _layout();
        if (bounds != _builtBounds || material != _builtMaterial || layout != _builtLayout) Rebuild(layout, bounds, material);
        var snapshot = _snapshot();
        if (snapshot is not null && snapshot.Tick != _probeTick)
        {
            _probeTick = snapshot.Tick;
            _probes.Clear();
            // Players supply X and Y, while agents on the next line supply X and Z as the same two
            // probe coordinates.
            foreach (PlayerSnapshot player in snapshot.Players) if (player.IsAlive) _probes.Add(new(player.X, player.Y));
            foreach (AIAgentSnapshot enemy in snapshot.Agents) if (enemy.IsAlive) _probes.Add(new(enemy.X, enemy.Z));
            foreach (var door in _doors) door.Update(snapshot.Tick, _probes);
        }
    }

    /// <summary>
    /// Rebuild discards all derived state (layers, occluders, doors, decals) and recreates it from
    /// the given inputs. When the layout is null, only the fallback, grid and floor are rebuilt.
    /// </summary>
    private void Rebuild(ArenaLayout? layout, SurfaceRect bounds, string material)
    {
        _builtBounds = bounds; _builtLayout = layout; _builtMaterial = material;
        _floor?.Dispose(); _floor = null; _walls?.Dispose(); _walls = null;
        // Resetting the probe tick makes the new door presentations receive probes on the next
        // snapshot, even if its tick has not changed.
        foreach (var p in _occluders) p.Destroy(); _occluders.Clear(); _doors.Clear(); _decals.Clear(); _probeTick = -1;
        _fallback.Position = _projection.ToScreen(bounds.X, bounds.Y); _fallback.Size = new(bounds.Width * _projection.PixelsPerMetre, bounds.Height * _projection.PixelsPerMetre);
        _fallback.FillColor = material switch { "moss" => new(74, 87, 60), "basalt" => new(74, 65, 60), "slate" => new(63, 76, 83), _ => new(103, 105, 91) };
        _grid.Clear();
        if (_showGrid)
        {
            // Grid lines are placed every 2.5 m, including both edges when the size divides
            // evenly. For example, a 20 m wide area gives 9 vertical lines.
            for (float x = bounds.X; x <= bounds.Right; x += 2.5f) { _grid.Append(new(_projection.ToScreen(x, bounds.Y), new Color(42, 52, 60, 35))); _grid.Append(new(_projection.ToScreen(x, bounds.Bottom), new Color(42, 52, 60, 35))); }
            for (float z = bounds.Y; z <= bounds.Bottom; z += 2.5f) { _grid.Append(new(_projection.ToScreen(bounds.X, z), new Color(42, 52, 60, 35))); _grid.Append(new(_projection.ToScreen(bounds.Right, z), new Color(42, 52, 60, 35))); }
        }
        if (_assets?.TryResolve($"materials/{material}/floor", out _) == true) _floor = new(_assets, $"materials/{material}/floor", bounds, _projection, 64) { Tint = new(255, 255, 255, 80) };
        if (layout is null) return;
        // Geometry whose centre lies within 2 m outside the bounds is still kept.
        bool Near(Vector3 p) => p.X >= bounds.X - 2 && p.X <= bounds.Right + 2 && p.Z >= bounds.Y - 2 && p.Z <= bounds.Bottom + 2;
        // Walls, decorative walls, cover props and pillars are all merged into one block list
        // under the single "stone" material key.
        WallSurfaceBlock[] blocks = [.. layout.Walls.Where(b => Near(b.Center)).Select(b => new WallSurfaceBlock(Rect(b.Center, b.Size), "stone")), .. layout.DecorativeWalls.Where(b => Near(b.Center)).Select(b => new WallSurfaceBlock(Rect(b.Center, b.Size), "stone")), .. layout.CoverProps.Where(b => Near(b.Center)).Select(b => new WallSurfaceBlock(Rect(b.Center, b.Size), "stone")), .. layout.Pillars.Where(b => Near(b.Center)).Select(b => new WallSurfaceBlock(Rect(b.Center, b.Size), "stone"))];
        DoorDefinition[] doors = [.. layout.Doors.Where(d => Near(d.Center))];
        _walls = new(_projection);
        if (_assets?.TryResolve($"materials/{material}/wall", out _) == true) _walls.AddMaterial("stone", _assets, $"materials/{material}/wall");
        _walls.SetGeometry(blocks, doors.Select(d => Rect(d.Center, d.Size)));
        // One solid occluder is spawned for each wall cell. It is sized in pixels and centred on
        // the cell, so collision follows the wall layer's cells rather than the raw blocks.
        foreach (WallSurfaceCell cell in _walls.Cells) { SurfaceRect r = cell.Bounds; _occluders.Add(Spawn(new SurfaceOccluder(new(r.Width * _projection.PixelsPerMetre, r.Height * _projection.PixelsPerMetre)), _projection.ToScreen(r.X + r.Width / 2, r.Y + r.Height / 2))!); }
        foreach (DoorDefinition door in doors) _doors.Add(new(door));
        // The seed is fixed, so the same bounds, material and door set always produce the same
        // decals.
        uint noise = 72931; for (int i = 0; i < 160; i++)
        {
            noise = noise * 1664525 + 1013904223;
            // u is the low 16 bits scaled into the range 0 to 1.
            float u = (noise & 65535) / 65535f;
            noise = noise * 1664525 + 1013904223;
            // inset lies between 0.5 and 2.5 m from the edge.
            float inset = .5f + (noise & 255) / 255f * 2;
            // The edges are used in rotation: i%4 of 0 hugs the top (bounds.Y), 1 the left, 2 the
            // bottom and 3 the right. The coordinate along that edge is u.
            float x = i % 2 == 0 ? bounds.X + u * bounds.Width : i % 4 == 1 ? bounds.X + inset : bounds.Right - inset;
            float z = i % 2 != 0 ? bounds.Y + u * bounds.Height : i % 4 == 0 ? bounds.Y + inset : bounds.Bottom - inset;
            // Decals falling within 3 m of a door's extent are dropped, so fewer than 160 may be
            // added.
            if (doors.Any(d => MathF.Abs(x - d.Center.X) < d.Size.X / 2 + 3 && MathF.Abs(z - d.Center.Z) < d.Size.Z / 2 + 3)) continue;
            // On moss, every third decal uses a lighter tone.
            Color c = material == "moss" ? new(i % 3 == 0 ? (byte)154 : (byte)71, i % 3 == 0 ? (byte)113 : (byte)116, i % 3 == 0 ? (byte)79 : (byte)82) : material == "basalt" ? new(132, 83, 67) : new(104, 117, 94);
            // The radius cycles through 2, 3, 4 and 5 pixels.
            _decals.Add((_projection.ToScreen(x, z), c, 2 + i % 4));
        }
        // Broader cracks, worn seams and lichen lines are atlas-free world-space surface detail; they avoid the centre lines, walls and doors and do not change collision.
        for (float tileX = bounds.X + 5; tileX < bounds.Right - 5; tileX += 10)
            for (float tileZ = bounds.Y + 5; tileZ < bounds.Bottom - 5; tileZ += 10)
            {
                noise = noise * 1664525 + 1013904223;
                // The offset from the tile centre ranges from -2 to about +1.98 m on each axis,
                // with X and Z taken from different bytes of the same noise value.
                float px = tileX + (noise & 255) / 64f - 2, pz = tileZ + ((noise >> 8) & 255) / 64f - 2;
                if (MathF.Abs(px - (bounds.X + bounds.Width / 2)) < 3 || MathF.Abs(pz - (bounds.Y + bounds.Height / 2)) < 3 || blocks.Any(b => px > b.Bounds.X - 1 && px < b.Bounds.Right + 1 && pz > b.Bounds.Y - 1 && pz < b.Bounds.Bottom + 1) || doors.Any(d => MathF.Abs(px - d.Center.X) < d.Size.X / 2 + 3 && MathF.Abs(pz - d.Center.Z) < d.Size.Z / 2 + 3)) continue;
                Color mark = material == "moss" ? new(81, 128, 82, 150) : material == "basalt" ? new(165, 95, 68, 125) : material == "slate" ? new(80, 126, 146, 125) : new(143, 133, 81, 120);
                // Each accepted mark is a short chain of three dots with radii 3, 4 and 5.
                for (int part = 0; part < 3; part++) _decals.Add((_projection.ToScreen(px + part * .13f, pz + part % 2 * .2f), mark, 3 + part));
            }
    }

    /// <summary>
    /// The draw order sets the layering: fallback colour, floor texture, grid, decals, walls, then
    /// door leaves on top.
    /// </summary>
    public override void Draw()
    {
        if (_disposed) return;
        Engine.Target.Draw(_fallback); _floor?.Draw(Engine);
        if (_showGrid) Engine.Target.Draw(_grid);
        var view = Engine.Camera.WorldView;
        // Decals whose centre lies outside the camera's world view are skipped.
        foreach ((Vector2f position, Color color, float radius) in _decals)
            if (view.Contains(position.X, position.Y)) { _decal.Position = position; _decal.Radius = radius; _decal.FillColor = color; Engine.Target.Draw(_decal); }
        _walls?.Draw(Engine);
        // Each door draws two leaves, each 0.12 m thick. The leaf is rotated about the midpoint of
        // its hinge edge because of the origin set here.
        foreach (DoorPresentation door in _doors)
            for (int side = 0; side < 2; side++) { var l = door.Leaf(side == 1); _leaf.Position = _projection.ToScreen(l.X, l.Z); _leaf.Size = new(l.Width * _projection.PixelsPerMetre, .12f * _projection.PixelsPerMetre); _leaf.Origin = new(0, _leaf.Size.Y / 2); _leaf.Rotation = l.Angle; Engine.Target.Draw(_leaf); }
    }

    /// <summary>
    /// Converts a centre and size on the X/Z plane into a top-left rect. For example, centre
    /// (10,0,4) with size (2,3,6) gives (9,1,2,6).
    /// </summary>
    private static SurfaceRect Rect(Vector3 c, Vector3 s) => new(c.X - s.X / 2, c.Z - s.Z / 2, s.X, s.Z);
    private void Leave(string room) { Dispose(); }
    /// <summary>
    /// Dispose is idempotent, and Loop and Draw do nothing after it runs. Occluders are only marked
    /// for deletion here, whereas Rebuild destroys them directly.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        if (_attached) { Engine.RoomChanged -= Leave; Engine.Closed -= Dispose; }
        _floor?.Dispose(); _walls?.Dispose(); _leaf.Dispose(); _decal.Dispose(); _fallback.Dispose(); _grid.Dispose();
        foreach (var o in _occluders) o.IsMarkedToBeDeleted = true; _occluders.Clear(); _doors.Clear(); _probes.Clear(); _decals.Clear();
    }
    /// <summary>
    /// A blocker with no visuals; it exists only for its centred collision mask of the given pixel
    /// size.
    /// </summary>
    private sealed class SurfaceOccluder : GameObject, ISolid
    {
        public SurfaceOccluder(Vector2f size) : base("", false) => SetCollisionMask(new(size), Alignment.Center);
        public override void Draw() { }
    }
}
