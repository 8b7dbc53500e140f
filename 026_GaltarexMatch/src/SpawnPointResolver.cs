using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Concrete, deterministic starting placements inside one arena for a roster placement. Pure
/// geometry over <see cref="ArenaGeometry"/> — no networking, navmesh, or randomness — so both
/// match authorities derive identical positions from one roster.
/// </summary>
public static class SpawnPointResolver
{
    /// <summary>
    /// Regions sit at 72% of each half extent from the center; with half extent 50 that is 36 out.
    /// </summary>
    private const float RegionOffsetFraction = 0.72f; // of the arena's inner half extent
    private const float FormationSpacing = 2.5f;      // square-grid centroid spacing

    /// <summary>Anchor point of a placement; <paramref name="cursor"/> is the cursor path's current position.</summary>
    public static (float X, float Z) ResolveAnchor(PlacementRef placement, ArenaGeometry arena, (float X, float Z)? cursor = null)
    {
        var dx = arena.HalfExtentX * RegionOffsetFraction;
        var dz = arena.HalfExtentZ * RegionOffsetFraction;
        (float X, float Z) raw = placement.Kind switch
        {
            PlacementKind.Cursor => cursor ?? (arena.CenterX, arena.CenterZ),
            PlacementKind.World => (placement.X, placement.Z),
            _ => placement.Region switch
            {
                "north" => (arena.CenterX, arena.CenterZ - dz),
                "south" => (arena.CenterX, arena.CenterZ + dz),
                "east" => (arena.CenterX + dx, arena.CenterZ),
                "west" => (arena.CenterX - dx, arena.CenterZ),
                "northeast" => (arena.CenterX + dx, arena.CenterZ - dz),
                "northwest" => (arena.CenterX - dx, arena.CenterZ - dz),
                "southeast" => (arena.CenterX + dx, arena.CenterZ + dz),
                "southwest" => (arena.CenterX - dx, arena.CenterZ + dz),
                _ => (arena.CenterX, arena.CenterZ),
            },
        };
        // Exact positions may lie outside the arena, so the anchor is always clamped.
        return arena.Clamp(raw.X, raw.Z);
    }

    /// <summary>
    /// Spread position for member <paramref name="index"/> of a <paramref name="count"/>-member
    /// group: a square grid centered on the placement anchor, clamped into the arena footprint.
    /// </summary>
    public static (float X, float Z) ResolveMember(PlacementRef placement, ArenaGeometry arena, int index, int count, (float X, float Z)? cursor = null)
    {
        var (ax, az) = ResolveAnchor(placement, arena, cursor);
        // Single members, and zero or negative counts, sit on the anchor with no spread.
        if (count <= 1) return (ax, az);
        // Example: count 4 gives 2 columns and 2 rows; index 3 is column 1, row 1, offset +1.25 on
        // both axes.
        var columns = (int)MathF.Ceiling(MathF.Sqrt(count));
        var column = index % columns;
        var row = index / columns;
        var rows = (count + columns - 1) / columns;
        // Offsets are centered on the anchor, so an odd width puts its middle column on the anchor
        // itself.
        var x = ax + (column - (columns - 1) * 0.5f) * FormationSpacing;
        var z = az + (row - (rows - 1) * 0.5f) * FormationSpacing;
        // Clamping after offsetting can stack members on the edge when the anchor is near it.
        return arena.Clamp(x, z);
    }
}
