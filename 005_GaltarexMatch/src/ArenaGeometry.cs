namespace Galtarex.Match;

/// <summary>
/// One arena's floor on the world plane: its centre and half-extents on X and Z, as the
/// simulation's layout gives them (<see cref="MatchSimulation.GetArenaGeometry"/>). Placement,
/// counting and the client's camera all test against this one shape.
/// </summary>
public sealed record ArenaGeometry(int ArenaIndex, float CenterX, float CenterZ, float HalfExtentX, float HalfExtentZ)
{
    /// <summary>A 60 x 60 arena at the origin, used before a layout is known.</summary>
    public static ArenaGeometry Default { get; } = new(0, 0f, 0f, 30f, 30f);

    public float Width => HalfExtentX * 2f;
    public float Depth => HalfExtentZ * 2f;

    /// <summary>
    /// Whether a point lies on the floor. A positive margin widens the test past the walls, so a
    /// unit standing on the edge still counts.
    /// </summary>
    public bool Contains(float x, float z, float margin = 0f)
        => MathF.Abs(x - CenterX) <= HalfExtentX + margin
        && MathF.Abs(z - CenterZ) <= HalfExtentZ + margin;

    /// <summary>
    /// Moves a point onto the floor, keeping it <paramref name="inset"/> metres inside the
    /// walls. An inset larger than a half-extent puts the point on that centre line.
    /// </summary>
    public (float X, float Z) Clamp(float x, float z, float inset = 0f)
    {
        var insetX = MathF.Max(0f, HalfExtentX - inset);
        var insetZ = MathF.Max(0f, HalfExtentZ - inset);
        return (Math.Clamp(x, CenterX - insetX, CenterX + insetX),
                Math.Clamp(z, CenterZ - insetZ, CenterZ + insetZ));
    }
}
