using System;
using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>Sizes the repeating floor patch cut from an atlas cell.</summary>
public static class FloorTiling
{
    /// <summary>The repeat patch spans 1/CellsPerRepeat of a cell's shorter side.</summary>
    public const int CellsPerRepeat = 4;

    /// <summary>Screen pixels covered by one repeat of the patch.</summary>
    public const float RepeatPixels = 320f;

    /// <summary>A square cut from the centre of the cell, at least one texel wide.</summary>
    public static IntRect RepeatSource(IntRect cell)
    {
        // The side is a quarter of the shorter cell side, at least one texel; for a 256×192 cell
        // it is 48, offset (104, 72) from the cell corner.
        var side = Math.Max(1, Math.Min(cell.Width, cell.Height) / CellsPerRepeat);
        return new IntRect(
            cell.Left + (cell.Width - side) / 2, cell.Top + (cell.Height - side) / 2,
            side, side);
    }

    /// <summary>Texture coordinates of the far floor corner, so that one repeat
    /// of the source covers <see cref="RepeatPixels"/> of the arena.</summary>
    public static Vector2f TexelExtent(FloatRect arena, IntRect source)
        => new(arena.Width / RepeatPixels * source.Width,
               arena.Height / RepeatPixels * source.Height);
}
