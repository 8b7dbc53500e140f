using BrileTec.Simulation.World;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The simulation's solid arena objects that stand on one arena's floor, as the flat boxes every
/// client draws. The boundary walls stand outside the floor and are left out.
/// </summary>
public static class ArenaObstacles
{
    public static IReadOnlyList<ArenaObstacle> Inside(ArenaLayout? layout, ArenaGeometry arena)
    {
        ArgumentNullException.ThrowIfNull(arena);
        var obstacles = new List<ArenaObstacle>();
        if (layout is null) return obstacles;
        // Listed walls first, then pillars, then cover, each in the layout's own order, so every
        // consumer gets the same list.
        foreach (var wall in layout.Walls)
            if (arena.Contains(wall.Center.X, wall.Center.Z))
                obstacles.Add(new ArenaObstacle(wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z, "wall"));
        foreach (var pillar in layout.Pillars)
            if (arena.Contains(pillar.Center.X, pillar.Center.Z))
                obstacles.Add(new ArenaObstacle(pillar.Center.X, pillar.Center.Z, pillar.Size.X, pillar.Size.Z, "pillar"));
        foreach (var cover in layout.CoverProps)
            if (arena.Contains(cover.Center.X, cover.Center.Z))
                obstacles.Add(new ArenaObstacle(cover.Center.X, cover.Center.Z, cover.Size.X, cover.Size.Z, "cover"));
        return obstacles;
    }
}
