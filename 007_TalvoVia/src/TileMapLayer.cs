using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

/// <summary>
/// A visible tile layer over a <see cref="ChunkedTileMap"/>: one tileset sprite sheet
/// and sparse tile cells. Draws only chunks intersecting the visible world bounds.
/// </summary>
public sealed class TileMapLayer
{
    private readonly SpriteAsset tileset;
    /// <summary>
    /// The vertex buffer is reused across draws and only ever grows.
    /// </summary>
    private Vertex[] vertices = Array.Empty<Vertex>();

    /// <summary>
    /// Creates a layer over <paramref name="map"/> presenting it with sheet art
    /// <paramref name="tileset"/> cut into <paramref name="tilesetColumns"/> columns of
    /// the map's tile size.
    /// </summary>
    public TileMapLayer(ChunkedTileMap map, SpriteAsset tileset, int tilesetColumns)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(tileset);
        if (tilesetColumns < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tilesetColumns), "A tileset has at least one column.");
        }

        Map = map;
        this.tileset = tileset;
        TilesetColumns = tilesetColumns;
    }

    public ChunkedTileMap Map { get; }
    public int TilesetColumns { get; }

    /// <summary>Parallax on X in (0, 1]; 1 scrolls with the world, smaller drifts less. Default: 1.</summary>
    public float ParallaxX { get; set; } = 1f;

    /// <summary>Parallax on Y in (0, 1]; 1 scrolls with the world, smaller drifts less. Default: 1.</summary>
    public float ParallaxY { get; set; } = 1f;

    /// <summary>Draw order depth of the layer.</summary>
    public int Depth { get; set; }

    /// <summary>Color tint multiplied over every tile. Default: white.</summary>
    public Color Tint { get; set; } = Color.White;

    /// <summary>Visibility toggle; a hidden layer draws nothing. Default: true.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>Vertices submitted by the last <see cref="Draw"/> call (diagnostics; 0 when nothing was drawn).</summary>
    public int LastDrawnVertexCount { get; private set; }

    /// <summary>Draws the chunks intersecting <paramref name="worldView"/> in one batch.</summary>
    public void Draw(RenderTarget target, FloatRect worldView)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Reset first, so every early return below reports zero vertices.
        LastDrawnVertexCount = 0;
        if (!Visible)
        {
            return;
        }

        // Parallax: a layer sees the world shifted by (1 - p) times the view anchor,
        // so p=1 tracks the camera exactly and smaller p drifts less.
        Vector2f parallaxShift = ParallaxShift(worldView);
        FloatRect visibleWorld = new(
            worldView.Left - parallaxShift.X,
            worldView.Top - parallaxShift.Y,
            worldView.Width,
            worldView.Height);

        IReadOnlyList<TileChunkDefinition> visible = Map.VisibleChunks(visibleWorld);
        int populatedCells = 0;
        for (int i = 0; i < visible.Count; i++)
        {
            populatedCells += visible[i].Cells.Count;
        }

        if (populatedCells == 0)
        {
            return;
        }

        // This is an upper bound on vertices. The real count comes back from AppendChunkQuads as
        // used.
        int needed = TileMapGeometry.MaxQuadVertices(populatedCells);
        if (vertices.Length < needed)
        {
            // The array only grows, so a smaller later frame leaves a stale tail that the
            // count-limited draw ignores.
            Array.Resize(ref vertices, needed);
        }

        int used = 0;
        for (int i = 0; i < visible.Count; i++)
        {
            used += TileMapGeometry.AppendChunkQuads(
                vertices,
                used,
                visible[i],
                Map.ChunkSize,
                Map.TileWidth,
                Map.TileHeight,
                TilesetColumns,
                Tint);
        }

        if (used == 0)
        {
            return;
        }

        RenderStates states = new(tileset.Texture);
        // The transform is set only for a non-zero shift; layers at parallax 1 draw with the
        // default transform.
        if (parallaxShift.X != 0f || parallaxShift.Y != 0f)
        {
            Transform transform = Transform.Identity;
            transform.Translate(parallaxShift);
            states.Transform = transform;
        }

        // Only the first used vertices are submitted, never the whole buffer.
        target.Draw(vertices, 0, (uint)used, PrimitiveType.Quads, states);
        LastDrawnVertexCount = used;
    }

    private Vector2f ParallaxShift(FloatRect worldView)
    {
        float anchorX = worldView.Left + worldView.Width / 2f;
        float anchorY = worldView.Top + worldView.Height / 2f;
        return new Vector2f((1f - ParallaxX) * anchorX, (1f - ParallaxY) * anchorY);
    }
}
