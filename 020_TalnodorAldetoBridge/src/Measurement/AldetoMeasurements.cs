namespace Talnodor.Aldeto.Bridge.Measurement;

/// <summary>
/// Canonical units the Aldeto sim and the adapter must agree on
/// (DataCodecPlan_v2.md §F.8).
/// </summary>
public static class AldetoMeasurements
{
    /// <summary>Deterministic tick rate.</summary>
    public const int TicksPerSecond = 50;

    /// <summary>Seconds per tick = 1 / 50.</summary>
    public const float TickSeconds = 0.02f;

    /// <summary>Authored cell edge in world units.</summary>
    public const float AuthoredCellSize = 2.5f;

    /// <summary>Default square arena edge in world units.</summary>
    public const float DefaultArenaEdge = 144f;

    /// <summary>
    /// Distance between two arena grid centres — <b>144</b> WU, NOT 2.5
    /// (DataCodecPlan_v2.md §F.11 SKIP 7).
    /// </summary>
    public const float ArenaGridCenterSpacing = 144f;

    /// <summary>Collision radius of the player entity in world units.</summary>
    public const float PlayerRadius = 0.55f;

    /// <summary>
    /// Radii and NavCellSize are world units, like AuthoredCellSize.
    /// </summary>
    public const float AiAgentRadius = 0.5f;
    public const float TowerRadius = 1.8f;
    public const float NavCellSize = 1f;

    /// <summary>Global speed multiplier (F.11).</summary>
    public const float GlobalSpeedMultiplier = 2.0f;
}
