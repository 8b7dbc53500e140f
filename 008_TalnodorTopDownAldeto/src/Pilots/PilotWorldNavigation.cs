/*
 * Steers a pilot's move intent along a cached route and checks whether a straight line between two
 * units stays on walkable ground. Navigate reuses one grid per arena index and one PilotNavigation
 * per unit id. It hands steering the current tick, along with walkability and pathfinding
 * callbacks. HasFiringLane reads the context's grid rather than the cached ones.
 */
using System.Numerics;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.World;

namespace Talnodor.TopDown.Aldeto.Pilots;

public sealed class PilotWorldNavigation
{
    public PilotWorldNavigation(HeadlessSimulationCore core)
    {
        this.Core = core;
    }

    private HeadlessSimulationCore Core;
    /// <summary>
    /// Built on first use per arena; nothing here removes entries.
    /// </summary>
    private readonly Dictionary<int, NavigationGrid> _grids = new();
    /// <summary>
    /// Keyed by unit id, so a pilot's route state carries over between calls.
    /// </summary>
    private readonly Dictionary<int, PilotNavigation> _routes = new();

    /// <summary>Substitutes the cached-route move target the pilot should
    /// inject on tick <c>core.CurrentTick</c>.</summary>
    public PilotIntent Navigate(
        int arenaIndex, PilotUnit self, PilotIntent intent)
    {
        MultiArenaLayout layout = this.Core.Context.MultiArena;
        // Without a layout or with an out-of-range index, the intent passes through unchanged.
        if (layout is null || arenaIndex < 0
                           || arenaIndex >= layout.Arenas.Length)
        {
            return intent;
        }

        if (!this._grids.TryGetValue(arenaIndex, out NavigationGrid grid))
        {
            this._grids[arenaIndex] = grid = new NavigationGrid(
                1f, layout.Arenas[arenaIndex], 0.8f,
                layout.GetArenaCenter(arenaIndex));
        }

        if (!this._routes.TryGetValue(self.Id, out PilotNavigation nav))
        {
            this._routes[self.Id] = nav = new PilotNavigation();
        }

        return nav.Steer(
            this.Core.CurrentTick,
            self,
            intent,
            (x, z) => grid.IsWalkable(x, z),
            (start, goal) => grid.FindPath(start, goal, 20000));
    }

    /// <summary>Conservative occupancy raster: segment samples at half a tile.</summary>
    public bool HasFiringLane(int arenaIndex, PilotUnit self, PilotUnit target)
    {
        NavigationGrid grid = this.Core.Context.GetGridForArena(arenaIndex);
        if (grid is null)
        {
            // With no grid, every lane counts as clear.
            return true;
        }

        const float sample = 0.5f;
        float dx = target.X - self.X;
        float dz = target.Z - self.Z;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        // Samples every half unit, skipping the last half unit. For example, length 2 checks only
        // d=0.5 and 1.0, since 1.5 is not below 1.5. Lengths of 1 or less test nothing and return
        // true, which also avoids dividing by a zero length.
        for (float d = sample; d < length - sample; d += sample)
        {
            if (!grid.IsWalkable(
                    self.X + (dx * d / length),
                    self.Z + (dz * d / length)))
            {
                return false;
            }
        }

        return true;
    }
}
