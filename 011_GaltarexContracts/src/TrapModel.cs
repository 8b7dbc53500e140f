namespace Galtarex.Contracts;

/// <summary>
/// The engine's trap limits. A scenario's trap ceiling defaults to these and
/// <see cref="ScenarioValidator"/> refuses one above them.
/// </summary>
public static class TrapModel
{
    /// <summary>How many traps may be alive at once, at most.</summary>
    public const int MaxLiveTraps = 4;
}
