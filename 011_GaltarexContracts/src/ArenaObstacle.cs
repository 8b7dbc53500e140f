#nullable enable
namespace Galtarex.Contracts;

/// <summary>
/// One axis-aligned arena obstacle. Centre coordinates in world units;
/// <c>Kind</c> names the recipe panel that built it, for flavour and
/// diagnostics.
/// </summary>
/// <param name="X">Centre X coordinate.</param>
/// <param name="Z">Centre Z coordinate.</param>
/// <param name="Width">Extent along X.</param>
/// <param name="Depth">Extent along Z.</param>
/// <param name="Kind">Recipe panel name.</param>
public readonly record struct ArenaObstacle(
    float X,
    float Z,
    float Width,
    float Depth,
    string Kind);
