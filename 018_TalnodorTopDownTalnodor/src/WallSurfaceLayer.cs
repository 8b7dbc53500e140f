/*
 * Builds and draws wall tops. SetGeometry turns blocks and openings into cells through
 * WallTopology, then fans each cell's rounded or square outline into a textured triangle array for
 * its material. It also writes an offset translucent copy into a shared shadow array, plus bevel
 * strips and inner-corner wedges into a shared edge array. Draw paints shadows, then surfaces,
 * then edges, matching each surface to its texture by material key.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;

namespace Talnodor.TopDown.Talnodor;

public sealed class WallSurfaceLayer : IClientLayer, IDisposable
{
    private readonly Dictionary<string, Texture> _textures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VertexArray> _surfaces = new(StringComparer.Ordinal);
    private readonly WorldProjection _projection;
    private VertexArray _shadows = new(PrimitiveType.Triangles);
    private VertexArray _edges = new(PrimitiveType.Triangles);
    public IReadOnlyList<WallSurfaceCell> Cells { get; private set; } = [];
    public WallSurfaceLayer(WorldProjection? projection = null) => _projection = projection ?? new(32f);
    public void AddMaterial(string key, string texturePath)
    {
        var texture = new Texture(texturePath, false) { Repeated = true, Smooth = true };
        texture.GenerateMipmap();
        // Replacing a key disposes the texture it held.
        if (_textures.Remove(key, out var old)) old.Dispose();
        _textures[key] = texture;
    }
    /// <summary>Loads graphics through content, never by world-configured raw paths.</summary>
    public void AddMaterial(string key, IAssetResolver assets, string assetId)
    {
        if (!assets.TryResolve(assetId, out var asset)) throw new InvalidDataException($"Missing wall material: {assetId}");
        using var source = asset.OpenRead();
        var texture = new Texture(source, false) { Repeated = true, Smooth = true };
        texture.GenerateMipmap();
        if (_textures.Remove(key, out var old)) old.Dispose();
        _textures[key] = texture;
    }
    public void SetGeometry(IEnumerable<WallSurfaceBlock> blocks, IEnumerable<SurfaceRect>? openings = null)
    {
        // Arrays from any earlier call are disposed and cleared, so each call replaces all
        // geometry.
        foreach (var array in _surfaces.Values) array.Dispose();
        _surfaces.Clear(); _shadows.Clear(); _edges.Clear();
        Cells = WallTopology.Build(blocks, openings);
        foreach (var cell in Cells)
        {
            if (!_surfaces.TryGetValue(cell.Material, out var array)) _surfaces[cell.Material] = array = new(PrimitiveType.Triangles);
            var rect = cell.Bounds; var p = _projection.ToScreen(rect.X, rect.Y);
            // The radius is 28% of the shorter side, capped at 9 px: a 32×32 px cell gets 8.96,
            // and a 64×64 px cell gets 9.
            var w = rect.Width * _projection.PixelsPerMetre; var h = rect.Height * _projection.PixelsPerMetre; var r = MathF.Min(9f, MathF.Min(w, h) * .28f);
            var points = Contour(p, w, h, r, cell.Connections);
            var central = p + new Vector2f(w / 2f, h / 2f);
            // Fanning from the centre works because the rounded rectangle is convex; each copy
            // shifted by (1, 2) px forms the shadow.
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i]; var b = points[(i + 1) % points.Count];
                Triangle(array, central, a, b, Color.White, true);
                Triangle(_shadows, central + new Vector2f(1, 2), a + new Vector2f(1, 2), b + new Vector2f(1, 2), new Color(9, 14, 15, 24));
            }
            // The bevel is 15% of the shorter side, capped at 1.8 px: a 32 px side gives 1.8 and
            // an 8 px side gives 1.2.
            var bevel = MathF.Min(1.8f, MathF.Min(w, h) * .15f);
            // Going by the contour's corners, bit 1 is the top edge and bit 8 the left; an
            // unconnected top or left edge gets a highlight strip between its rounded corners.
            if ((cell.Connections & 1) == 0) Strip(p + new Vector2f(r, 0), p + new Vector2f(w - r, 0), new Color(243, 238, 211, 30), bevel);
            if ((cell.Connections & 8) == 0) Strip(p + new Vector2f(0, r), p + new Vector2f(0, h - r), new Color(217, 215, 191, 18), bevel);
            for (var corner = 0; corner < 4; corner++) if ((cell.InnerCorners & (1 << corner)) != 0)
            {
                // Corners are indexed 0 top-left, 1 top-right, 2 bottom-right, 3 bottom-left; dx
                // and dy point each wedge of leg r into the cell.
                var anchor = p + new Vector2f(corner is 1 or 2 ? w : 0, corner >= 2 ? h : 0);
                var dx = corner is 1 or 2 ? -1 : 1; var dy = corner >= 2 ? -1 : 1;
                Triangle(_edges, anchor, anchor + new Vector2f(dx * r, 0), anchor + new Vector2f(0, dy * r), new Color(230, 228, 214, 12));
            }
        }
    }
    private static List<Vector2f> Contour(Vector2f p, float w, float h, float r, int mask)
    {
        var result = new List<Vector2f>(24);
        // A corner is rounded only when neither adjacent edge bit is set: 9 is top and left, 3 top
        // and right, 6 right and bottom, 12 bottom and left.
        var corners = new[] { (new Vector2f(p.X + r, p.Y + r), 180f, (mask & 9) == 0), (new Vector2f(p.X + w - r, p.Y + r), 270f, (mask & 3) == 0), (new Vector2f(p.X + w - r, p.Y + h - r), 0f, (mask & 6) == 0), (new Vector2f(p.X + r, p.Y + h - r), 90f, (mask & 12) == 0) };
        for (var corner = 0; corner < 4; corner++)
        {
            var (center, start, missing) = corners[corner];
            // A kept corner adds the sharp rectangle point, and a rounded one adds six points at
            // 18° steps over 90°, so a fully rounded cell has 24 points.
            if (!missing) result.Add(p + new Vector2f(corner is 1 or 2 ? w : 0, corner >= 2 ? h : 0));
            else for (var step = 0; step <= 5; step++) { var a=(start+step*18)*MathF.PI/180; result.Add(center+new Vector2f(MathF.Cos(a),MathF.Sin(a))*r); }
        }
        return result;
    }
    private void Triangle(VertexArray array, Vector2f a, Vector2f b, Vector2f c, Color color, bool textured = false)
        => Array.ForEach([a, b, c], point => array.Append(new Vertex(point, color, textured ? point * (64f / _projection.PixelsPerMetre) : default)));
    private void Strip(Vector2f a, Vector2f b, Color color, float width)
    {
        var direction = b - a; var length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        // A near-zero length is skipped because the offset divides by it.
        if (length < .001f) return;
        var offset = new Vector2f(-direction.Y, direction.X) * (width / length);
        Triangle(_edges, a, b, b + offset, color);
        Triangle(_edges, a, b + offset, a + offset, color);
    }
    public void Update(float seconds) { }
    public void Draw(Game game)
    {
        game.Target.Draw(_shadows);
        // A material with no registered texture still draws, using default states.
        foreach (var (key, array) in _surfaces) game.Target.Draw(array, _textures.TryGetValue(key, out var texture) ? new RenderStates(texture) : RenderStates.Default);
        game.Target.Draw(_edges);
    }
    public void Dispose() { foreach (var item in _textures.Values) item.Dispose(); foreach (var item in _surfaces.Values) item.Dispose(); _shadows.Dispose(); _edges.Dispose(); }
}
