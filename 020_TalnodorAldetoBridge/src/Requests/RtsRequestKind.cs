namespace Talnodor.Aldeto.Bridge.Requests;

/// <summary>
/// Mirrors Godot <c>RtsRequestKind</c> (§UC-2.17.2.A.5).
/// </summary>
public enum RtsRequestKind
{
    /// <summary>
    /// Implicit numbering from zero depends on member order, so append new kinds only.
    /// </summary>
    MoveTo,
    Attack,
    Defend,
    Gather,
    BuildAssist,
    Retreat,
    Custom,
}
