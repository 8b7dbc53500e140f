/*
 * Defines tunable ratios, counts and timings, with Bounded producing a copy whose values lie in
 * fixed ranges and keep their pairwise ordering, plus a record that carries one captured status
 * together with the options in effect.
 */
using System;

namespace GameAgent.Abstractions;

public sealed record ResidentMaintenanceOptions
{
    public float RecoveryStartRatio { get; init; } = 0.65f;
    public float RecoveryClearRatio { get; init; } = 0.75f;
    public float CriticalRepairRatio { get; init; } = 0.5f;
    public float MaintenanceRepairRatio { get; init; } = 0.9f;
    public float UtilitySwitchMargin { get; init; } = 0.1f;
    public int SupplyFloor { get; init; } = 2;
    public int SupplyMaximum { get; init; } = 8;
    public int ConsumptionWindowSeconds { get; init; } = 300;
    public int MinimumGoldReserve { get; init; } = 5;
    public int MaximumAttempts { get; init; } = 5;
    public int RetrySeconds { get; init; } = 2;
    public int RecoveryRetrySeconds { get; init; } = 5;
    public int GoalSeconds { get; init; } = 120;
    public int FailureBackoffSeconds { get; init; } = 120;

    /// <summary>
    /// Returns a copy made with `with`, leaving this instance unchanged. Start and critical ratios
    /// are bounded first because the clear and maintenance bounds are built from them. For example,
    /// a start of 0.95 becomes 0.9, so clear is clamped into [1, 1] and becomes 1.
    /// </summary>
    public ResidentMaintenanceOptions Bounded()
    {
        var start = Bound(RecoveryStartRatio, .1f, .9f, .65f);
        var critical = Bound(CriticalRepairRatio, .05f, .8f, .5f);
        // Computed up front so SupplyMaximum can never fall below the bounded floor.
        var supplyFloor = Math.Clamp(SupplyFloor, 1, 8);
        return this with
        {
            RecoveryStartRatio = start,
            RecoveryClearRatio = Bound(RecoveryClearRatio, start + .1f, 1f, Math.Min(1f, start + .1f)),
            CriticalRepairRatio = critical,
            MaintenanceRepairRatio = Bound(MaintenanceRepairRatio, critical + .1f, 1f, .9f),
            UtilitySwitchMargin = Bound(UtilitySwitchMargin, .1f, .5f, .1f),
            SupplyFloor = supplyFloor,
            SupplyMaximum = Math.Clamp(SupplyMaximum, supplyFloor, 32),
            ConsumptionWindowSeconds = Math.Clamp(ConsumptionWindowSeconds, 30, 1800),
            MinimumGoldReserve = Math.Clamp(MinimumGoldReserve, 0, 10000),
            MaximumAttempts = Math.Clamp(MaximumAttempts, 1, 5),
            RetrySeconds = Math.Clamp(RetrySeconds, 1, 60),
            RecoveryRetrySeconds = Math.Clamp(RecoveryRetrySeconds, 2, 60),
            GoalSeconds = Math.Clamp(GoalSeconds, 10, 600),
            FailureBackoffSeconds = Math.Clamp(FailureBackoffSeconds, 10, 600)
        };
    }

    /// <summary>
    /// NaN or infinity takes the fallback, which is clamped too; the clear ratio's fallback, Min(1,
    /// start + .1), always lands inside its own range.
    /// </summary>
    private static float Bound(float value, float min, float max, float fallback)
        => float.IsFinite(value) ? Math.Clamp(value, min, max) : Math.Clamp(fallback, min, max);
}

/// <summary>
/// EffectiveOptions is stored with the other values so the figures can be read against the limits
/// in force at CaptureTick.
/// </summary>
public sealed record ResidentMaintenanceStatus(
    int CaptureTick,
    ResidentMaintenanceOptions EffectiveOptions,
    float Health,
    float AttainableHealth,
    bool RecoveryNeeded,
    int ObservedUsesInWindow,
    int CommittedRecoveryUnits,
    int RecoveryUnitsHeld,
    int RecoveryTarget,
    int FreeBagSlots,
    int RecoverySpace,
    int GoldReserve,
    int SpendableGold,
    int AuthorizedRepairs,
    int CriticalRepairs);
