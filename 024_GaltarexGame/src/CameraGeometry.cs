using SFML.Graphics;
using SFML.System;

namespace Galtarex.Game;

/// <summary>Camera geometry for both seats, kept pure.</summary>
public static class CameraGeometry
{
    private const float TileSize = 32f;
    public const float ChallengerInitialWidthMetres = 42f, ChallengerMinWidthMetres = 24f, ChallengerMaxWidthMetres = 60f;

    /// <summary>The master's full view size: the larger of the arena width and the width its height needs at
    /// this aspect, scaled 1.06×.</summary>
    public static Vector2f MasterViewSize(FloatRect arena, float aspect)
    {
        // Uses the larger of arena width and width needed for its height, plus a 6% margin; a
        // 1000×600 arena at aspect 0.5 gives 1200 wide by 600 tall.
        var half = MathF.Max(arena.Width, arena.Height / aspect) * 1.06f;
        return new Vector2f(half, half * aspect);
    }

    public static Vector2f ChallengerViewSize(float widthMetres, float aspect)
    {
        var clamped = ClampChallengerWidth(widthMetres);
        // Metres are converted at 32 px per metre after clamping, so any input yields a size
        // inside the zoom limits.
        return new Vector2f(clamped * TileSize, clamped * TileSize * aspect);
    }

    public static float ClampChallengerWidth(float widthMetres) => Math.Clamp(widthMetres,
        ChallengerMinWidthMetres, ChallengerMaxWidthMetres);

    /// <summary>
    /// Falls back to the origin only when neither position is known.
    /// </summary>
    public static Vector2f HoldLastChallengerCenter(Vector2f? lastValid, Vector2f? current) =>
        current ?? lastValid ?? new Vector2f();
}
