using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Resolves a <see cref="PlacementRef"/> to a position in arena space: a cursor, a point, or one of
/// the compass regions offset from the arena centre.
/// </summary>
public static class SpawnPointResolver
{
    /// <summary>
    /// Regions sit at 72% of the half-extent from the centre, so a half-extent of 50 puts them 36
    /// out.
    /// </summary>
    private const float RegionOffsetFraction = 0.72f;
    private const float FormationSpacing = 2.5f;

    /// <summary>The position a placement names, clamped into the arena — the centre of a formation.</summary>
    public static (float X, float Z) ResolveAnchor(PlacementRef placement, ArenaGeometry arena, (float X, float Z)? cursor = null)
    {
        var ox = arena.HalfExtentX * RegionOffsetFraction;
        var oz = arena.HalfExtentZ * RegionOffsetFraction;
        // North is −Z. Here without a cursor, or an unknown region name, resolves to the centre.
        var (x, z) = placement.Kind switch
        {
            PlacementKind.Here => cursor ?? (arena.CenterX, arena.CenterZ),
            PlacementKind.Point => (placement.X, placement.Z),
            _ => placement.Region switch
            {
                "north" => (arena.CenterX, arena.CenterZ - oz),
                "south" => (arena.CenterX, arena.CenterZ + oz),
                "east" => (arena.CenterX + ox, arena.CenterZ),
                "west" => (arena.CenterX - ox, arena.CenterZ),
                "northeast" => (arena.CenterX + ox, arena.CenterZ - oz),
                "northwest" => (arena.CenterX - ox, arena.CenterZ - oz),
                "southeast" => (arena.CenterX + ox, arena.CenterZ + oz),
                "southwest" => (arena.CenterX - ox, arena.CenterZ + oz),
                _ => (arena.CenterX, arena.CenterZ),
            },
        };
        return arena.Clamp(x, z, inset: 1.5f);
    }

    /// <summary>
    /// One unit of a gang: the anchor plus this index's slot in a grid FORMATION centred on it
    /// (Aldeto.md §10.4).
    /// </summary>
    public static (float X, float Z) ResolveMember(PlacementRef placement, ArenaGeometry arena, int index, int count, (float X, float Z)? cursor = null)
    {
        var (x, z) = ResolveAnchor(placement, arena, cursor);
        if (count <= 1) return (x, z);
        // A count of 4 gives 2 columns and 2 rows, with index 3 at offset (+1.25, +1.25). A count
        // of 5 gives 3 columns and 2 rows.
        var columns = (int)MathF.Ceiling(MathF.Sqrt(count));
        var column = index % columns;
        var row = index / columns;
        var rows = (count + columns - 1) / columns;
        var memberX = x + ((column - ((columns - 1) * 0.5f)) * FormationSpacing);
        var memberZ = z + ((row - ((rows - 1) * 0.5f)) * FormationSpacing);
        // Clamped again because formation offsets can push a member past the edge.
        return arena.Clamp(memberX, memberZ, inset: 1.5f);
    }
}
