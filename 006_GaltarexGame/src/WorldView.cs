using SFML.Graphics;
using SFML.System;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// The match world in the window's world space: arena metres (x, z) drawn at
/// <see cref="CameraGeometry.MetreToWorld"/> world units each, z growing downwards.
/// </summary>
public static class WorldView
{
    public static float ToPixels(float metres) => metres * CameraGeometry.MetreToWorld;

    public static Vector2f ToScreen(float x, float z) => new(ToPixels(x), ToPixels(z));

    public static (float X, float Z) ToWorld(Vector2f world) =>
        (world.X / CameraGeometry.MetreToWorld, world.Y / CameraGeometry.MetreToWorld);

    public static FloatRect ArenaRect(ArenaGeometry arena) => new(
        ToPixels(arena.CenterX - arena.HalfExtentX), ToPixels(arena.CenterZ - arena.HalfExtentZ),
        ToPixels(arena.Width), ToPixels(arena.Depth));
}
