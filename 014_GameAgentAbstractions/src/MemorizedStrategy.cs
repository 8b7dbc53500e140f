/*
 * Immutable records describing a strategy: trigger and exit condition trees, ordered steps,
 * required capabilities and timing defaults, plus separate weight and timing tuning values.
 */
namespace GameAgent.Abstractions;

public sealed record MemorizedStrategy
{
    public int Version { get; init; } = 1;
    public string Id { get; init; } = "";
    public int Revision { get; init; } = 0;
    public bool Survival { get; init; } = false;
    public int Priority { get; init; } = 50;

    /// <summary>
    /// Generated record equality compares these arrays by reference, so strategies with equal
    /// contents in separate arrays are not equal.
    /// </summary>
    public string[] RequiredCapabilities { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Trigger and Exit default to a fresh condition with the enum's default kind, never null.
    /// </summary>
    public StrategyCondition Trigger { get; init; } = new();
    public StrategyCondition Exit { get; init; } = new();
    public StrategyStep[] Steps { get; init; } = Array.Empty<StrategyStep>();

    public double CooldownSeconds { get; init; } = 2.0;
    public double TimeoutSeconds { get; init; } = 10.0;
}

public sealed record StrategyCondition
{
    public StrategyConditionKind Kind { get; init; }
    public string? Fact { get; init; }
    public double Value { get; init; }
    /// <summary>
    /// Nesting through Children forms a condition tree; the default is an empty array, not null.
    /// </summary>
    public StrategyCondition[] Children { get; init; } = Array.Empty<StrategyCondition>();
}

public sealed record StrategyStep
{
    public StrategyStepKind Kind { get; init; }
    public int? SkillId { get; init; }
    public StrategyCondition When { get; init; } = new();
    public double MaxWaitSeconds { get; init; } = 1.0;
    public StrategyFailure OnFailure { get; init; } = StrategyFailure.Abort;
}

public sealed record StrategyTuning
{
    /// <summary>
    /// The first three default weights sum to 100 (40 + 35 + 25).
    /// </summary>
    public double MissingHealthWeight { get; init; } = 40.0;
    public double RecentDamageWeight { get; init; } = 35.0;
    public double ThreatWeight { get; init; } = 25.0;
    public double BraveryWeight { get; init; } = 20.0;
    public double MinimumReviewSeconds { get; init; } = 2.0;
    public double MaximumSurgeSeconds { get; init; } = 30.0;
}
