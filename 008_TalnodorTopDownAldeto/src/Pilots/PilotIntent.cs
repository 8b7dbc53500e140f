/*
 * Holds one frame of pilot input as an immutable value: movement axes, run and attack flags with
 * an aim point, and a cast slot with its target.
 */
namespace Talnodor.TopDown.Aldeto.Pilots;

public readonly record struct PilotIntent(
    float MoveX, float MoveZ,
    bool Run, bool Attack,
    float AttackX, float AttackZ,
    int CastSlot, float CastX, float CastZ)
{
    /// <summary>
    /// Idle leaves MoveDestination null and Jump false, because the constructor does not set these
    /// init-only properties.
    /// </summary>
    public static readonly PilotIntent Idle = new(0f, 0f, false, false, 0f, 0f, -1, 0f, 0f);

    /// <summary>Point the actor should walk to before acting.</summary>
    public (float X, float Z)? MoveDestination { get; init; }

    public bool Jump { get; init; }
}
