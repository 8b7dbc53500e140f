using Talnodor.TopDown.ElvoLin;
using System.Collections.Generic;

namespace Galtarex.Game;

/// <summary>The rigs used by the 3D view, one per served model.</summary>
public static class RigSet
{
    /// <summary>All rigs that have authored art.</summary>
    public static IReadOnlyList<RigDefinition> All { get; } =
    [
        new RigDefinition("humanoid", "humanoid.json", "humanoid.contract.json", "galtarex_humanoid")
    ];
}
