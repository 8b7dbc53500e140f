/*
 * Builds and draws textured wall geometry for a top-down level. Textures are registered per
 * material key with AddMaterial. SetGeometry runs WallTopology.Build on the blocks and openings,
 * then for each resulting cell emits a rounded contour fan into its material's vertex array, plus
 * a faint offset shadow, light edge strips and inner-corner wedges. Draw renders the shadows
 * first, then each material's surfaces with its texture, or untextured if that key has no texture,
 * and the edges last. Geometry changes only through SetGeometry, and Update does nothing.
 */
#pragma warning disable CA1416 // SFML native surface layer build target is Windows.
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace Talnodor.TopDown.Talnodor;

/// <summary>
/// Replaces each simulation wall block with complete Free Wobbly Walls
/// wall surfaces while retaining the block's exact collision rectangle.
/// </summary>
public sealed class WallSurfaceLayer : IClientLayer, IDisposable
{
    /// <summary>
    /// Holds the cells from the latest SetGeometry; empty before the first call.
    /// </summary>
    public IReadOnlyList<WallSurfaceCell> Cells { get; private set; } = [];

    private readonly WorldProjection _projection;
    private readonly Dictionary<string, Texture> _textures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VertexArray> _surfaces = new(StringComparer.Ordinal);
    private VertexArray _shadows = new(PrimitiveType.Triangles);
    private VertexArray _edges = new(PrimitiveType.Triangles);

    public WallSurfaceLayer(WorldProjection? projection = null)
        => _projection = projection ?? new WorldProjection(32f);

    public void AddMaterial(string key, string texturePath)
    {
        // Repeated lets texture coordinates beyond the image size tile; mipmaps and smoothing
        // soften the texture when it is scaled down.
        var texture = new Texture(texturePath) { Repeated = true, Smooth = true };
        texture.GenerateMipmap();
        // The new texture is loaded before the old one is removed, so if loading throws, the
        // previous texture under this key stays in use.
        if (_textures.Remove(key, out var old)) old.Dispose();
        _textures[key] = texture;
    }

    public void AddMaterial(string key, IAssetResolver assets, string assetId)
    {
        // An unresolved asset id throws instead of leaving the material to draw untextured.
        if (!assets.TryResolve(assetId, out var asset))
            throw new InvalidDataException($"Missing wall material: {assetId}");
        using var stream = asset.OpenRead();
        var texture = new Texture(stream) { Repeated = true, Smooth = true };
        texture.GenerateMipmap();
        if (_textures.Remove(key, out var old)) old.Dispose();
        _textures[key] = texture;
    }

    /// <summary>
    /// Recomputes topology and regenerates all geometry after any wall
    /// change.  Walls are structural, so level size stays well below the
    /// point where this becomes a player-visible cost.
    /// </summary>
    public void SetGeometry(IEnumerable<WallSurfaceBlock> blocks, IEnumerable<SurfaceRect>? openings = null)
    {
        // Material arrays are disposed and dropped rather than reused, so materials that are no
        // longer used do not linger.
        foreach (var surface in _surfaces.Values) surface.Dispose();
        _surfaces.Clear();
        _shadows.Clear();
        _edges.Clear();
        Cells = WallTopology.Build(blocks, openings);

        foreach (var cell in Cells)
        {
            if (!_surfaces.TryGetValue(cell.Material, out var array))
                _surfaces[cell.Material] = array = new VertexArray(PrimitiveType.Triangles);
            var bounds = cell.Bounds;
            var p = _projection.ToScreen(bounds.X, bounds.Y);
            // Cell bounds are in world units and are scaled to pixels here; p is the cell's
            // top-left corner on screen.
            float w = bounds.Width * _projection.PixelsPerMetre, h = bounds.Height * _projection.PixelsPerMetre;
            // The corner radius is at most 9 px or 28% of the shorter side; a 32x32 px cell gets
            // min(9, 8.96) = 8.96.
            float r = MathF.Min(9f, MathF.Min(w, h) * .28f);
            var centre = p + new Vector2f(w / 2f, h / 2f);
            var contour = Contour(p, w, h, r, cell.Connections);
            // The contour is drawn as a fan around the centre, with the modulo joining the last
            // point back to the first; the shadow repeats the fan shifted 1 px right and 2 px
            // down.
            for (int i = 0; i < contour.Count; i++)
            {
                var a = contour[i];
                var b = contour[(i + 1) % contour.Count];
                Triangle(array, centre, a, b, Color.White, true);
                Triangle(_shadows, centre + new Vector2f(1f, 2f), a + new Vector2f(1f, 2f),
                    b + new Vector2f(1f, 2f), new Color(9, 14, 15, 24), false);
            }

            float edge = MathF.Min(1.8f, MathF.Min(w, h) * .15f);
            // Bit 1 is the top side and bit 8 the left side, so a highlight strip runs along each
            // of these sides that has no connection.
            if ((cell.Connections & 1) == 0)
                Strip(p + new Vector2f(r, 0f), p + new Vector2f(w - r, 0f), new Color(243, 238, 211, 30), edge);
            if ((cell.Connections & 8) == 0)
                Strip(p + new Vector2f(0f, r), p + new Vector2f(0f, h - r), new Color(217, 215, 191, 18), edge);
            // InnerCorners bits 0 to 3 select the top-left, top-right, bottom-right and
            // bottom-left corners, and each selected corner gets a small wedge pointing into the
            // cell with legs of length r.
            for (int i = 0; i < 4; i++)
            {
                if ((cell.InnerCorners & (1 << i)) == 0) continue;
                var c = p + new Vector2f(i == 1 || i == 2 ? w : 0f, i >= 2 ? h : 0f);
                float dx = i == 1 || i == 2 ? -1 : 1, dy = i >= 2 ? -1 : 1;
                Triangle(_edges, c, c + new Vector2f(dx * r, 0f), c + new Vector2f(0f, dy * r),
                    new Color(230, 228, 214, 12), false);
            }
        }
    }

    private static List<Vector2f> Contour(Vector2f p, float w, float h, float r, int mask)
    {
        var points = new List<Vector2f>(24);
        (Vector2f corner, float start, bool round)[] corners =
        [
            (new Vector2f(p.X + r, p.Y + r), 180f, (mask & (1 | 8)) == 0),
            (new Vector2f(p.X + w - r, p.Y + r), 270f, (mask & (1 | 2)) == 0),
            (new Vector2f(p.X + w - r, p.Y + h - r), 0f, (mask & (2 | 4)) == 0),
            (new Vector2f(p.X + r, p.Y + h - r), 90f, (mask & (4 | 8)) == 0)
        ];
        for (int i = 0; i < 4; i++)
        {
            var (center, start, round) = corners[i];
            // A corner is rounded only when neither adjacent side is connected, with bits 1, 2, 4
            // and 8 for top, right, bottom and left. Each rounded corner adds six points at 18°
            // steps across a quarter turn; other corners add a single square point, for up to 24
            // points.
            if (!round) { points.Add(p + new Vector2f(i == 1 || i == 2 ? w : 0f, i >= 2 ? h : 0f)); continue; }
            for (int step = 0; step <= 5; step++)
            {
                float angle = (start + step * 18f) * MathF.PI / 180f;
                points.Add(center + new Vector2f(MathF.Cos(angle), MathF.Sin(angle)) * r);
            }
        }
        return points;
    }

    private void Triangle(VertexArray array, Vector2f a, Vector2f b, Vector2f c, Color color, bool textured = false)
    {
        foreach (var p in new[] { a, b, c })
            array.Append(new Vertex(p, color, textured ? p * (64f / _projection.PixelsPerMetre) : default));
    }

    private void Strip(Vector2f a, Vector2f b, Color color, float width)
    {
        var direction = b - a;
        float length = MathF.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        if (length < .001f) return;
        // The perpendicular offset has length width, so the two triangles form a band of that
        // thickness along a to b; segments shorter than 0.001 are skipped to avoid dividing by
        // zero.
        var offset = new Vector2f(-direction.Y, direction.X) * (width / length);
        Triangle(_edges, a, b, b + offset, color);
        Triangle(_edges, a, b + offset, a + offset, color);
    }

    public void Update(float seconds) { }

    public void Draw(Game game)
    {
        game.Target.Draw(_shadows);
        foreach (var (material, array) in _surfaces)
            game.Target.Draw(array, _textures.TryGetValue(material, out var texture)
                ? new RenderStates(texture) : RenderStates.Default);
        game.Target.Draw(_edges);
    }

    public void Dispose()
    {
        // Textures and all vertex arrays are released; the layer should not be drawn afterwards.
        foreach (var texture in _textures.Values) texture.Dispose();
        foreach (var surface in _surfaces.Values) surface.Dispose();
        _shadows.Dispose();
        _edges.Dispose();
    }
}
