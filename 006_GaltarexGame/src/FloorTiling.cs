using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>
/// The arena floor's texture geometry — pure functions, no SFML objects beyond plain value
/// types, so they can be checked headless.
/// </summary>
public static class FloorTiling
{
    /// <summary>
    /// The divisor applied to a tileset cell's shorter side to get the side of the repeat unit
    /// cut from the cell's centre.
    /// </summary>
    public const int CellsPerRepeat = 4;

    /// <summary>
    /// The texture repeat grain on the world's own scale, independent of arena size: one
    /// texture repeat is <c>RepeatPixels</c> world units on a side in either plane.
    /// </summary>
    public const float RepeatPixels = 320f;

    /// <summary>
    /// The repeat-unit source rect: a square centred in <paramref name="cell"/>, its side the
    /// cell's shorter side divided by <see cref="CellsPerRepeat"/> (at least one pixel).
    /// </summary>
    public static IntRect RepeatSource(IntRect cell)
    {
        // Cell 256×192: min 192, /4 gives side 48. A cell under 4 pixels would give 0, so it is
        // clamped to 1.
        var side = System.Math.Max(1, System.Math.Min(cell.Width, cell.Height) / CellsPerRepeat);
        // Integer halving centres the square, rounding toward top-left: (256-48)/2=104,
        // (192-48)/2=72.
        return new IntRect(cell.Left + (cell.Width - side) / 2, cell.Top + (cell.Height - side) / 2, side, side);
    }

    /// <summary>
    /// The texel extent the arena spans: its size in repeats, times the source rect's size.
    /// </summary>
    public static Vector2f TexelExtent(FloatRect arena, IntRect source)
        => new(arena.Width / RepeatPixels * source.Width,
               arena.Height / RepeatPixels * source.Height);
}
