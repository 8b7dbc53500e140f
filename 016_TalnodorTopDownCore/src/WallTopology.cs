/*
 * Cuts wall rectangles and openings into a grid whose lines are every rectangle edge, so each grid
 * cell lies wholly inside or outside each rectangle. Build tests cell centres to give each cell a
 * material, then emits one cell per filled grid square with masks of same-material neighbours and
 * differing diagonals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.Core;

public readonly record struct SurfaceRect(float X, float Y, float Width, float Height)
{
    public float Right => X + Width;
    public float Bottom => Y + Height;

    public bool Contains(float x, float y) => x >= X && x < Right && y >= Y && y < Bottom;

    public bool Valid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Width) && float.IsFinite(Height)
        && Width > 0f && Height > 0f;
}

public readonly record struct WallSurfaceBlock(SurfaceRect Bounds, string Material = "stone");

public readonly record struct WallSurfaceCell(SurfaceRect Bounds, string Material, int Connections, int InnerCorners);

/// <summary>
/// Splits wall blocks into a grid of cells on every block and opening edge, cuts the openings out, and
/// records which neighbours each cell shares its material with.
/// </summary>
public static class WallTopology
{
    /// <summary>
    /// Openings win over walls, and where walls overlap the first in input order gives the
    /// material. Output runs row by row, west to east.
    /// </summary>
    public static IReadOnlyList<WallSurfaceCell> Build(IEnumerable<WallSurfaceBlock> blocks,
        IEnumerable<SurfaceRect>? openings = null)
    {
        WallSurfaceBlock[] walls = blocks.ToArray();
        SurfaceRect[] holes = openings?.ToArray() ?? Array.Empty<SurfaceRect>();
        if (walls.Any(wall => !wall.Bounds.Valid || string.IsNullOrWhiteSpace(wall.Material))
            || holes.Any(hole => !hole.Valid))
            throw new ArgumentException("Wall surfaces require finite positive rectangles and a material.");
        // Openings with no walls yield no cells; otherwise positive widths ensure at least two
        // distinct edges per axis, so the grid is never zero-sized.
        if (walls.Length == 0) return Array.Empty<WallSurfaceCell>();

        SurfaceRect[] all = walls.Select(wall => wall.Bounds).Concat(holes).ToArray();
        float[] xs = all.SelectMany(r => new[] { r.X, r.Right }).Distinct().Order().ToArray();
        float[] ys = all.SelectMany(r => new[] { r.Y, r.Bottom }).Distinct().Order().ToArray();
        // Example: a 0..10 square wall with a 4..6 opening gives xs = ys = 0,4,6,10, a 3 by 3 grid
        // whose centre is cut out.
        string?[,] cells = new string?[xs.Length - 1, ys.Length - 1];

        for (int y = 0; y < ys.Length - 1; y++)
        {
            for (int x = 0; x < xs.Length - 1; x++)
            {
                // A cell centre never lies on a grid line, so the half-open Contains test is not
                // swayed by shared edges.
                float cx = (xs[x] + xs[x + 1]) / 2f;
                float cy = (ys[y] + ys[y + 1]) / 2f;
                if (holes.Any(hole => hole.Contains(cx, cy))) continue;
                foreach (WallSurfaceBlock wall in walls)
                {
                    if (wall.Bounds.Contains(cx, cy)) { cells[x, y] = wall.Material; break; }
                }
            }
        }

        List<WallSurfaceCell> result = [];
        for (int y = 0; y < ys.Length - 1; y++)
        {
            for (int x = 0; x < xs.Length - 1; x++)
            {
                string? material = cells[x, y];
                // Cells past the grid edge and empty cells never match, since material is non-null
                // once past the check below.
                bool Same(int dx, int dy) => x + dx >= 0 && x + dx < xs.Length - 1
                    && y + dy >= 0 && y + dy < ys.Length - 1 && cells[x + dx, y + dy] == material;
                if (material is null) continue;

                // Bits: 1 north, 2 east, 4 south, 8 west.
                int connections = (Same(0, -1) ? 1 : 0) | (Same(1, 0) ? 2 : 0) | (Same(0, 1) ? 4 : 0) | (Same(-1, 0) ? 8 : 0);
                // An inner corner bit is set when both sides of a corner connect but the diagonal
                // differs: 1 north-west, 2 north-east, 4 south-east, 8 south-west. In the square
                // example cell (0,0) gets connections 6 and inner corners 4.
                int innerCorners = ((connections & 9) == 9 && !Same(-1, -1) ? 1 : 0)
                    | ((connections & 3) == 3 && !Same(1, -1) ? 2 : 0)
                    | ((connections & 6) == 6 && !Same(1, 1) ? 4 : 0)
                    | ((connections & 12) == 12 && !Same(-1, 1) ? 8 : 0);
                result.Add(new WallSurfaceCell(new SurfaceRect(xs[x], ys[y], xs[x + 1] - xs[x], ys[y + 1] - ys[y]),
                    material, connections, innerCorners));
            }
        }

        return result;
    }
}
