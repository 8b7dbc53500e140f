using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public sealed record StatusEffectSummary(byte Type, float Magnitude, int RemainingTicks);

public sealed record PendingHealingObservation(float RemainingAmount, int FinalTick);

/// <summary>
/// Normalized terminal combat evidence exposed by plugins. Fields are optional
/// for compatibility with plugins that cannot build an authoritative section.
/// </summary>
public sealed record CombatObservation
{
    /// <summary>
    /// Lists default to empty arrays, so unset collections can be iterated without null checks.
    /// </summary>
    public IReadOnlyList<CombatSignal> Signals { get; init; } = Array.Empty<CombatSignal>();
    /// <summary>
    /// Tick counter of the deterministic gameplay simulation.
    /// </summary>
    public int? CaptureTick { get; init; }
    /// <summary>
    /// Simulation ticks per second; denominator for <see cref="CaptureTick"/> and AttackTimingObservation tick fields.
    /// </summary>
    public int? TicksPerSecond { get; init; }
    public string? ContentHash { get; init; }
    public long? RuleRevision { get; init; }

    /// <summary>
    /// Defaults to "Unknown" rather than null, so an unset or absent value still reads "Unknown".
    /// </summary>
    public string? Readiness { get; init; } = "Unknown";
    public string? ReadinessReason { get; init; }
    public AttackTimingObservation? CurrentAttack { get; init; }
    public AttackTimingObservation? NextNormalAttack { get; init; }
    public IReadOnlyList<SkillAvailabilityObservation> Skills { get; init; } = Array.Empty<SkillAvailabilityObservation>();
    public ConditionalDamageObservation? Damage { get; init; }
    public bool? IsRunning { get; init; }
    /// <summary>
    /// This is the only required member, so initializers must set it and System.Text.Json rejects
    /// input that lacks it.
    /// </summary>
    public required AttackPhaseKind AttackPhase { get; init; }
    public IReadOnlyList<NearbyEnemy> EnemiesInRange { get; init; } = Array.Empty<NearbyEnemy>();
    public bool? EnemiesInRangeTruncated { get; init; }
    public int? PreferredTargetId { get; init; }
    /// <summary>
    /// Unlike the nullable flags, an unset value here cannot be told apart from an explicit false.
    /// </summary>
    public bool CanAttack { get; init; }
    public bool CanCastSkill { get; init; }
    public bool IsCasting { get; init; }
    public bool CanAimSkill { get; init; }
    public bool? HasMovementInput { get; init; }
    public bool CanRetreat { get; init; }
    public SkillChannelObservation? ActiveSkillChannel { get; init; }
}

/// <summary>
/// All four values are simulation ticks, so WindupTicks 6 at TicksPerSecond 30 is 0.2 seconds.
/// </summary>
public sealed record AttackTimingObservation(int StartTick, int WindupTicks, int StrikeTicks, int RecoveryTicks);

/// <summary>One skill: its declared purpose and whether it can be used now.</summary>
public sealed record SkillAvailabilityObservation(int SkillId, SkillPurpose Purpose, bool Ready, int? CooldownRemainingTicks);

/// <summary>The damage the next hit may deal, and the condition that decides it, when known.</summary>
public sealed record ConditionalDamageObservation(float Minimum, float Maximum, string? Condition);

/// <summary>One enemy within reach.</summary>
public sealed record NearbyEnemy(int EntityId, int TemplateId, float Distance, float HealthPercent);

/// <summary>A skill being channelled, in simulation ticks.</summary>
public sealed record SkillChannelObservation(int Slot, int StartTick, int EndTick);
