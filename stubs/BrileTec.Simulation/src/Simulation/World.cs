// A stand-in for the BrileTec simulation engine's arena types, written from the callers in this repository.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>A box in the arena: a wall, pillar, cover prop or decoration.</summary>
public sealed class ArenaObject
{
    internal ArenaObject(Vector3 center, Vector3 size)
    {
        Center = center;
        Size = size;
    }

    public Vector3 Center { get; }
    public Vector3 Size { get; }

    internal bool Contains(float x, float z, float margin) =>
        MathF.Abs(x - Center.X) <= Size.X * 0.5f + margin && MathF.Abs(z - Center.Z) <= Size.Z * 0.5f + margin;
}

/// <summary>A two-leaf gate in an arena wall.</summary>
public sealed class DoorDefinition
{
    internal DoorDefinition(Vector3 center, Vector3 size)
    {
        Center = center;
        Size = size;
    }

    public Vector3 Center { get; }
    public Vector3 Size { get; }

    /// <summary>True when the door runs along X (its span is its X size).</summary>
    public bool SpansX => Size.X >= Size.Z;
}

/// <summary>How far a gate stands open, 0 (shut) to 1 (open).</summary>
public readonly struct ArenaGateState
{
    internal ArenaGateState(float openness) => Openness = openness;

    internal float Openness { get; }
}

public static class ArenaGateRuntime
{
    private const float OpenRadius = 3f;
    private const float SecondsToOpen = 1f;

    /// <summary>
    /// Advances a gate by <paramref name="elapsedTicks"/>: it opens while any probe stands within
    /// 3 m of its centre and closes otherwise, taking one second either way.
    /// </summary>
    public static ArenaGateState Advance(ArenaGateState state, in DoorDefinition door, IReadOnlyList<Vector2> probes, int elapsedTicks, int tickRate)
    {
        bool near = false;
        foreach (var probe in probes)
        {
            float dx = probe.X - door.Center.X;
            float dz = probe.Y - door.Center.Z;
            if (dx * dx + dz * dz <= OpenRadius * OpenRadius)
            {
                near = true;
                break;
            }
        }

        float step = elapsedTicks / (SecondsToOpen * Math.Max(1, tickRate));
        float openness = Math.Clamp(state.Openness + (near ? step : -step), 0f, 1f);
        return new ArenaGateState(openness);
    }

    /// <summary>The leaf angle in radians: shut is 0, fully open is a quarter turn.</summary>
    public static float ResolveLeafAngle(in ArenaGateState state) => state.Openness * MathF.PI * 0.5f;
}

/// <summary>One arena of the world: its centre, size, movement bounds and objects.</summary>
public sealed class ArenaDefinition
{
    internal ArenaDefinition(Vector3 center, float size)
    {
        Center = center;
        Size = size;
        float half = size * 0.5f;
        // The walk area stops a metre inside the walls.
        MovementBounds = new Vector2(half - 1f, half - 1f);
        const float thickness = 1f;
        Walls =
        [
            new ArenaObject(center + new Vector3(0f, 1.5f, half), new Vector3(size, 3f, thickness)),
            new ArenaObject(center + new Vector3(0f, 1.5f, -half), new Vector3(size, 3f, thickness)),
            new ArenaObject(center + new Vector3(half, 1.5f, 0f), new Vector3(thickness, 3f, size)),
            new ArenaObject(center + new Vector3(-half, 1.5f, 0f), new Vector3(thickness, 3f, size)),
        ];
        Pillars =
        [
            new ArenaObject(center + new Vector3(-size * 0.2f, 2f, -size * 0.2f), new Vector3(2f, 4f, 2f)),
            new ArenaObject(center + new Vector3(size * 0.2f, 2f, size * 0.2f), new Vector3(2f, 4f, 2f)),
        ];
        Doors = [new DoorDefinition(center + new Vector3(0f, 1.5f, half), new Vector3(4f, 3f, thickness))];
    }

    internal Vector3 Center { get; }
    internal float Size { get; }

    /// <summary>Half extents of the walkable area on X (X) and Z (Y).</summary>
    public Vector2 MovementBounds { get; }

    internal IReadOnlyList<ArenaObject> Walls { get; }
    internal IReadOnlyList<ArenaObject> Pillars { get; }
    internal IReadOnlyList<DoorDefinition> Doors { get; }

    internal (float X, float Z) Clamp(float x, float z) =>
        (Math.Clamp(x, Center.X - MovementBounds.X, Center.X + MovementBounds.X),
         Math.Clamp(z, Center.Z - MovementBounds.Y, Center.Z + MovementBounds.Y));
}

/// <summary>The arenas side by side along X, 60 m apart.</summary>
public sealed class MultiArenaLayout
{
    internal const float Spacing = 60f;

    internal MultiArenaLayout(int count, float size)
    {
        Arenas = new ArenaDefinition[count];
        ArenaSizes = new float[count];
        for (var i = 0; i < count; i++)
        {
            Arenas[i] = new ArenaDefinition(new Vector3(i * Spacing, 0f, 0f), size);
            ArenaSizes[i] = size;
        }
    }

    public ArenaDefinition[] Arenas { get; }
    public float[] ArenaSizes { get; }

    public Vector3 GetArenaCenter(int arenaIndex) => Arenas[Math.Clamp(arenaIndex, 0, Arenas.Length - 1)].Center;
}

/// <summary>The static geometry of all arenas, with a revision and SHA-256 hash of that plan.</summary>
public sealed class ArenaLayout
{
    internal ArenaLayout(
        IReadOnlyList<ArenaObject> walls,
        IReadOnlyList<ArenaObject> pillars,
        IReadOnlyList<ArenaObject> coverProps,
        IReadOnlyList<ArenaObject> decorativeWalls,
        IReadOnlyList<DoorDefinition> doors,
        int objectPlanRevision,
        string? objectPlanHash = null)
    {
        Walls = walls;
        Pillars = pillars;
        CoverProps = coverProps;
        DecorativeWalls = decorativeWalls;
        Doors = doors;
        ObjectPlanRevision = objectPlanRevision;
        ObjectPlanHash = objectPlanHash ?? ComputeHash();
    }

    public IReadOnlyList<ArenaObject> Walls { get; }
    public IReadOnlyList<ArenaObject> Pillars { get; }
    public IReadOnlyList<ArenaObject> CoverProps { get; }
    public IReadOnlyList<ArenaObject> DecorativeWalls { get; }
    public IReadOnlyList<DoorDefinition> Doors { get; }
    public int ObjectPlanRevision { get; }
    public string ObjectPlanHash { get; }

    internal static ArenaLayout From(MultiArenaLayout layout) => new(
        layout.Arenas.SelectMany(a => a.Walls).ToArray(),
        layout.Arenas.SelectMany(a => a.Pillars).ToArray(),
        [],
        [],
        layout.Arenas.SelectMany(a => a.Doors).ToArray(),
        1);

    private string ComputeHash()
    {
        var text = new StringBuilder();
        void Add(string kind, Vector3 center, Vector3 size) =>
            text.Append(CultureInfo.InvariantCulture, $"{kind}:{center.X:R},{center.Y:R},{center.Z:R}/{size.X:R},{size.Y:R},{size.Z:R};");
        foreach (var o in Walls) Add("wall", o.Center, o.Size);
        foreach (var o in Pillars) Add("pillar", o.Center, o.Size);
        foreach (var o in CoverProps) Add("cover", o.Center, o.Size);
        foreach (var o in DecorativeWalls) Add("decor", o.Center, o.Size);
        foreach (var o in Doors) Add("door", o.Center, o.Size);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}

/// <summary>A walkability raster of one arena with A* paths over it.</summary>
public sealed class NavigationGrid
{
    private readonly float _cellSize;
    private readonly float _minX;
    private readonly float _minZ;
    private readonly int _width;
    private readonly int _height;
    private readonly bool[] _blocked;

    public NavigationGrid(float cellSize, ArenaDefinition arena, float agentRadius, Vector3 center)
    {
        _cellSize = Math.Max(0.1f, cellSize);
        _minX = center.X - arena.MovementBounds.X;
        _minZ = center.Z - arena.MovementBounds.Y;
        _width = Math.Max(1, (int)MathF.Ceiling(arena.MovementBounds.X * 2f / _cellSize));
        _height = Math.Max(1, (int)MathF.Ceiling(arena.MovementBounds.Y * 2f / _cellSize));
        _blocked = new bool[_width * _height];
        for (var z = 0; z < _height; z++)
        {
            for (var x = 0; x < _width; x++)
            {
                var (cx, cz) = CellCenter(x, z);
                foreach (var pillar in arena.Pillars)
                {
                    if (pillar.Contains(cx, cz, agentRadius))
                    {
                        _blocked[z * _width + x] = true;
                    }
                }
            }
        }
    }

    public bool IsWalkable(float x, float z) =>
        TryCell(x, z, out int cx, out int cz) && !_blocked[cz * _width + cx];

    /// <summary>
    /// Cell-centre waypoints from start to goal (the goal itself last), or an empty list when no
    /// path is found within <paramref name="maxIterations"/> expansions.
    /// </summary>
    public List<System.Numerics.Vector3> FindPath(System.Numerics.Vector3 start, System.Numerics.Vector3 goal, int maxIterations)
    {
        var path = new List<System.Numerics.Vector3>();
        if (!TryCell(start.X, start.Z, out int sx, out int sz) || !IsWalkable(goal.X, goal.Z))
        {
            return path;
        }

        TryCell(goal.X, goal.Z, out int gx, out int gz);
        int startIndex = sz * _width + sx;
        int goalIndex = gz * _width + gx;
        var cameFrom = new Dictionary<int, int> { [startIndex] = -1 };
        var cost = new Dictionary<int, float> { [startIndex] = 0f };
        var open = new PriorityQueue<int, float>();
        open.Enqueue(startIndex, Heuristic(sx, sz, gx, gz));
        int iterations = 0;
        while (open.TryDequeue(out int current, out _) && iterations++ < maxIterations)
        {
            if (current == goalIndex)
            {
                for (int at = current; at != -1 && at != startIndex; at = cameFrom[at])
                {
                    var (px, pz) = CellCenter(at % _width, at / _width);
                    path.Add(new System.Numerics.Vector3(px, start.Y, pz));
                }

                path.Reverse();
                if (path.Count > 0)
                {
                    path[^1] = goal;
                }
                else
                {
                    path.Add(goal);
                }

                return path;
            }

            int x = current % _width;
            int z = current / _width;
            for (int dz = -1; dz <= 1; dz++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    int nx = x + dx;
                    int nz = z + dz;
                    if ((dx == 0 && dz == 0) || nx < 0 || nz < 0 || nx >= _width || nz >= _height || _blocked[nz * _width + nx])
                    {
                        continue;
                    }

                    // A diagonal step may not cut the corner of a blocked cell.
                    if (dx != 0 && dz != 0 && (_blocked[z * _width + nx] || _blocked[nz * _width + x]))
                    {
                        continue;
                    }

                    int next = nz * _width + nx;
                    float step = dx != 0 && dz != 0 ? 1.4142135f : 1f;
                    float nextCost = cost[current] + step;
                    if (!cost.TryGetValue(next, out float known) || nextCost < known)
                    {
                        cost[next] = nextCost;
                        cameFrom[next] = current;
                        open.Enqueue(next, nextCost + Heuristic(nx, nz, gx, gz));
                    }
                }
            }
        }

        return path;
    }

    private static float Heuristic(int x, int z, int gx, int gz)
    {
        int dx = Math.Abs(x - gx);
        int dz = Math.Abs(z - gz);
        return Math.Max(dx, dz) + 0.4142135f * Math.Min(dx, dz);
    }

    private (float X, float Z) CellCenter(int x, int z) =>
        (_minX + (x + 0.5f) * _cellSize, _minZ + (z + 0.5f) * _cellSize);

    private bool TryCell(float x, float z, out int cx, out int cz)
    {
        cx = (int)MathF.Floor((x - _minX) / _cellSize);
        cz = (int)MathF.Floor((z - _minZ) / _cellSize);
        return cx >= 0 && cz >= 0 && cx < _width && cz < _height;
    }
}
