namespace Talnodor.Aldeto.Bridge.Instances;

/// <summary>
/// Mirrors Godot <c>InstanceLifecycleState</c> (§UC-2.17.2.A.6).
/// </summary>
public enum InstanceLifecycleState
{
    /// <summary>
    /// Ordinals come from declaration order, so inserting or reordering members changes the numbers
    /// sent.
    /// </summary>
    Queued,
    Warmup,
    Active,
    Resolved,
    Archived,
}
