/*
 * Stores tiles sparsely in a two-level dictionary: the outer key is a chunk coordinate and the
 * inner key is a cell's local position inside that chunk. Split turns any signed tile coordinate
 * into that pair with floor division, so negative coordinates land in negative chunks with local
 * cells still in 0..ChunkSize-1. Set, Erase and Get all go through Split. Erase drops chunks that
 * become empty. ToDefinition and FromDefinition round-trip the map through chunk and cell lists
 * sorted row by row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalvoVia;

/// <summary>Sparse, unbounded tile storage addressed by signed tile coordinates.</summary>
public sealed class ChunkedTileMap
{
    /// <summary>
    /// Outer key is the chunk coordinate and inner key is the local cell; after Erase, no chunk
    /// with zero cells stays in here.
    /// </summary>
    private readonly Dictionary<(int X, int Y), Dictionary<(int X, int Y), TileValue>> chunks = new();

    public ChunkedTileMap(int tileWidth = 32, int tileHeight = 32, int chunkSize = 32)
    {
        if (tileWidth < 1 || tileHeight < 1) throw new ArgumentOutOfRangeException(nameof(tileWidth));
        if (chunkSize is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(chunkSize));
        TileWidth = tileWidth;
        TileHeight = tileHeight;
        ChunkSize = chunkSize;
    }

    public int TileWidth { get; }
    public int TileHeight { get; }
    public int ChunkSize { get; }
    /// <summary>
    /// Recomputed on every read by summing all chunks, so the cost grows with the number of chunks.
    /// </summary>
    public int Count => chunks.Values.Sum(chunk => chunk.Count);

    public TileValue? Get(int x, int y)
    {
        var (cx, lx) = Split(x);
        var (cy, ly) = Split(y);
        return chunks.TryGetValue((cx, cy), out var chunk) && chunk.TryGetValue((lx, ly), out var value)
            ? value
            : null;
    }

    public void Set(int x, int y, TileValue value)
    {
        // A negative tile index means removal, so no negative tile is ever stored.
        if (value.Tile < 0)
        {
            Erase(x, y);
            return;
        }
        var (cx, lx) = Split(x);
        var (cy, ly) = Split(y);
        // Reuses an existing chunk or creates an empty one; storing it back is a no-op when it
        // already existed.
        var chunk = chunks.GetValueOrDefault((cx, cy)) ?? [];
        chunks[(cx, cy)] = chunk;
        chunk[(lx, ly)] = value;
    }

    public bool Erase(int x, int y)
    {
        var (cx, lx) = Split(x);
        var (cy, ly) = Split(y);
        if (!chunks.TryGetValue((cx, cy), out var chunk) || !chunk.Remove((lx, ly))) return false;
        // Removing emptied chunks keeps VisibleChunks and ToDefinition from emitting chunks with
        // no cells.
        if (chunk.Count == 0) chunks.Remove((cx, cy));
        return true;
    }

    public IReadOnlyList<TileChunkDefinition> VisibleChunks(SFML.Graphics.FloatRect worldBounds)
    {
        // World position to tile index by floor, then tile to chunk by FloorDiv; e.g. Left -10
        // with 32-wide tiles gives tile -1, chunk -1. The max bounds are inclusive, so a chunk
        // touching the right or bottom edge is included.
        var minX = FloorDiv((int)MathF.Floor(worldBounds.Left / TileWidth), ChunkSize);
        var maxX = FloorDiv((int)MathF.Floor((worldBounds.Left + worldBounds.Width) / TileWidth), ChunkSize);
        var minY = FloorDiv((int)MathF.Floor(worldBounds.Top / TileHeight), ChunkSize);
        var maxY = FloorDiv((int)MathF.Floor((worldBounds.Top + worldBounds.Height) / TileHeight), ChunkSize);
        return chunks.Where(pair => pair.Key.X >= minX && pair.Key.X <= maxX &&
                pair.Key.Y >= minY && pair.Key.Y <= maxY)
            .OrderBy(pair => pair.Key.Y).ThenBy(pair => pair.Key.X)
            .Select(ToChunk).ToArray();
    }

    public TileLayerDefinition ToDefinition(string id, string tileset) => new()
    {
        Id = id,
        Name = id,
        Tileset = tileset,
        TileWidth = TileWidth,
        TileHeight = TileHeight,
        ChunkSize = ChunkSize,
        Chunks = chunks.OrderBy(pair => pair.Key.Y).ThenBy(pair => pair.Key.X).Select(ToChunk).ToList(),
    };

    public static ChunkedTileMap FromDefinition(TileLayerDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var map = new ChunkedTileMap(definition.TileWidth, definition.TileHeight, definition.ChunkSize);
        foreach (var chunk in definition.Chunks)
        foreach (var cell in chunk.Cells)
        {
            // Out-of-range cells are rejected because Set would otherwise silently place them in a
            // neighbouring chunk.
            if (cell.X < 0 || cell.X >= map.ChunkSize || cell.Y < 0 || cell.Y >= map.ChunkSize)
                throw new InvalidDataException("Tile cell coordinates must stay inside their chunk.");
            // Global coordinate is chunk times ChunkSize plus local; chunk (-1, 0) with cell (5,
            // 3) and size 32 gives (-27, 3). A negative tile here erases instead of storing.
            map.Set(chunk.X * map.ChunkSize + cell.X, chunk.Y * map.ChunkSize + cell.Y,
                new TileValue(cell.Tile, cell.CollisionFlags));
        }
        return map;
    }

    private (int Chunk, int Local) Split(int value)
    {
        // For -1 with ChunkSize 32: chunk is -1, local is -1 - (-32) = 31.
        var chunk = FloorDiv(value, ChunkSize);
        return (chunk, value - chunk * ChunkSize);
    }

    private static int FloorDiv(int value, int divisor)
    {
        // C# division truncates toward zero, e.g. -1 / 32 is 0 with remainder -1, so a negative
        // remainder steps the quotient down to -1; this relies on a positive divisor, which
        // ChunkSize always is.
        var quotient = value / divisor;
        return value % divisor < 0 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Cells are sorted by row then column so the output order does not depend on dictionary order.
    /// </summary>
    private static TileChunkDefinition ToChunk(KeyValuePair<(int X, int Y), Dictionary<(int X, int Y), TileValue>> pair) => new()
    {
        X = pair.Key.X,
        Y = pair.Key.Y,
        Cells = pair.Value.OrderBy(cell => cell.Key.Y).ThenBy(cell => cell.Key.X)
            .Select(cell => new TileCellDefinition
            {
                X = cell.Key.X,
                Y = cell.Key.Y,
                Tile = cell.Value.Tile,
                CollisionFlags = cell.Value.CollisionFlags,
            }).ToList(),
    };
}
