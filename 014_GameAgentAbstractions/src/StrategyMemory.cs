/*
 * Checks memorized combat strategies and related inputs, returning a short error code for the
 * first rule broken or null when all rules pass. Validate checks each strategy's identity,
 * durations, required capabilities, condition trees and steps. ValidateContext runs Validate
 * against an observation's allowed actions, then requires a live, current combat capture whose
 * skill list covers every cast step that names a skill. Condition walks trigger, exit and step
 * conditions recursively. ValidQueries and ValidTuning check query lists and tuning weights
 * separately.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;

namespace GameAgent.Abstractions;

public sealed record FleetStrategyInspection(
    string SessionId,
    int ActorId,
    StrategyInspection Execution,
    MemorizedStrategy[] Strategies,
    StrategyRevision[] History,
    int NextReviewTick,
    string AdministrationStatus)
{
    public int StrategyRevision { get; init; }
    /// <summary>
    /// Defaults to "idle" when not set; StrategyRevision defaults to 0.
    /// </summary>
    public string ModelStatus { get; init; } = "idle";
}

public static class MemorizedStrategyValidator
{
    /// <summary>
    /// Leaf conditions may name only one of these facts, matched ordinally.
    /// </summary>
    public static readonly string[] Facts =
    [
        "self.healthRatio", "self.fear", "self.damageTaken3s", "target.strengthRatio",
        "target.distance", "target.healthRatio", "combat.enemies", "combat.attacking"
    ];

    public static readonly string[] Queries = ["threats", "skills", "outcomes", "strategy"];

    public static string? Validate(
        IReadOnlyList<MemorizedStrategy> strategies,
        IReadOnlyList<string>? capabilities = null)
    {
        // An empty list passes; null or more than eight strategies fails.
        if (strategies is null || strategies.Count > 8) return "strategy_count";
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in strategies)
        {
            // Version must be exactly 1. The Id may use only ASCII letters, digits, '-' or '_'.
            // Because identifiers.Add returns false on a repeat, a second strategy with Id "a"
            // fails here.
            var valid = s is { Version: 1 }
                && s.Id is { Length: >= 1 and <= 64 }
                && !s.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')
                && identifiers.Add(s.Id)
                && s.Revision >= 0
                && s.Priority is >= 0 and <= 100;
            if (!valid) return "strategy_identity";
            if (!Finite(s.CooldownSeconds, 0, 300) || !Finite(s.TimeoutSeconds, 0.1, 30))
            {
                return "strategy_duration";
            }
            // With a null capabilities list, any non-empty RequiredCapabilities fails, because the
            // null-conditional Contains is "not true". An empty array passes.
            if (s.RequiredCapabilities is not (null or { Length: <= 8 })
                || s.RequiredCapabilities?.Any(c =>
                    string.IsNullOrWhiteSpace(c) || c.Length > 80
                    || capabilities?.Contains(c, StringComparer.Ordinal) is not true) is true)
            {
                return "strategy_capability";
            }
            // One counter spans the trigger, the exit and every step When of a strategy, so
            // together they hold at most 32 nodes.
            var nodes = 0;
            if (!Condition(s.Trigger, 1, ref nodes) || s.Exit is not null && !Condition(s.Exit, 1, ref nodes))
            {
                return "strategy_condition";
            }
            if (s.Steps is not { Length: >= 1 and <= 6 })
            {
                return "strategy_steps";
            }
            foreach (var step in s.Steps)
            {
                // Skill steps need a positive SkillId. Other cast kinds may leave SkillId null but
                // may not give zero or a negative value.
                if (step is null
                    || !Enum.IsDefined(step.Kind) || !Enum.IsDefined(step.OnFailure)
                    || !Finite(step.MaxWaitSeconds, 0.1, 10)
                    || (step.Kind == StrategyStepKind.Skill && step.SkillId is null or <= 0)
                    || (IsCast(step.Kind) && step.SkillId is <= 0)
                    || step.When is not null && !Condition(step.When, 1, ref nodes))
                {
                    return "strategy_step";
                }
                if (capabilities is not null && IsCast(step.Kind)
                    && !capabilities.Contains(ActionKind.SkillCastSlot))
                {
                    return "strategy_skill_unavailable";
                }
            }
        }
        return null;
    }

    public static bool IsCast(StrategyStepKind kind) => kind is
        StrategyStepKind.Cast or StrategyStepKind.CastSlotAtActor
            or StrategyStepKind.CastSlotAtPosition or StrategyStepKind.Skill;

    public static string? ValidateContext(
        IReadOnlyList<MemorizedStrategy> strategies,
        Observation observation)
    {
        // A null AllowedActions becomes an empty list, so any required capability or cast step
        // then fails.
        if (Validate(strategies, observation.AllowedActions ?? []) is { } shape) return shape;
        // A null Combat makes the comparison unequal and returns here, so the Combat access below
        // never sees null.
        if (!observation.Self.IsAlive || observation.ActorId != observation.Self.ActorId
            || observation.Combat?.CaptureTick != observation.Tick)
        {
            return "strategy_capture_unavailable";
        }
        // Cast steps without a SkillId pass. A given SkillId must match a skill in the capture.
        if (strategies.SelectMany(s => s.Steps).Any(s => IsCast(s.Kind)
            && (s.SkillId is not null
                && observation.Combat.Skills?.Any(skill => skill.SkillId == s.SkillId) is not true)))
        {
            return "strategy_skill_unknown";
        }
        return null;
    }

    /// <summary>
    /// Null means no queries and passes. Otherwise there may be at most four distinct names from
    /// Queries.
    /// </summary>
    public static bool ValidQueries(string[]? queries) =>
        queries is null || queries.Length <= 4
            && queries.Distinct(StringComparer.Ordinal).Count() == queries.Length
            && queries.All(q => Queries.Contains(q, StringComparer.Ordinal));

    public static bool ValidTuning(StrategyTuning? t) =>
        t is not null
        && Finite(t.MissingHealthWeight, 0, 100)
        && Finite(t.RecentDamageWeight, 0, 100)
        && Finite(t.ThreatWeight, 0, 100)
        && Finite(t.BraveryWeight, 0, 100)
        && Finite(t.MinimumReviewSeconds, 2, 300)
        && Finite(t.MaximumSurgeSeconds, 1, 30);

    /// <summary>
    /// Inclusive bounds; NaN and infinities fail.
    /// </summary>
    private static bool Finite(
        double n,
        double min,
        double max) =>
            double.IsFinite(n) && n >= min && n <= max;

    private static bool Condition(
        StrategyCondition? c,
        int depth,
        ref int nodes)
    {
        // Depth starts at 1, so trees are at most four levels deep. The node is counted before its
        // other checks. Leaves must also carry a non-null Children array.
        if (c is null || depth > 4 || ++nodes > 32
            || !Enum.IsDefined(c.Kind) || !double.IsFinite(c.Value)
            || c.Children is null)
        {
            return false;
        }
        // All and Any take one to eight children and Not takes exactly one; a combinator must not
        // name a fact.
        if (c.Kind is StrategyConditionKind.All or StrategyConditionKind.Any or StrategyConditionKind.Not)
        {
            if (c.Fact is not null || c.Children.Length is < 1 or > 8
                || c.Kind == StrategyConditionKind.Not && c.Children.Length != 1)
            {
                return false;
            }
            foreach (var child in c.Children)
            {
                if (!Condition(child, depth + 1, ref nodes)) return false;
            }
            return true;
        }
        return c.Children.Length == 0 && Facts.Contains(c.Fact, StringComparer.Ordinal);
    }
}
