/*
 * Defines the inputs handed to a planner: the current observation and utility tuning, plus
 * optional strategy state, memory, query answers, goal, role and prompt text, rules, allowed
 * actions and the previous action. Action arguments and schemas stay as raw JSON elements.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record PlannerContext
{
    public StrategyInspection? StrategyState { get; init; }
    public AgentMemoryDocument? Memory { get; init; }
    public string? MemoryScope { get; init; }
    public IReadOnlyList<StrategyQueryAnswer>? QueryAnswers { get; init; }
    /// <summary>
    /// Observation and Tuning are required members, so an object initializer that omits either will
    /// not compile. Every other member may be left null.
    /// </summary>
    public required Observation Observation { get; init; }
    public AgentGoal? Goal { get; init; }
    public required AgentUtilityTuning Tuning { get; init; }
    public string? RolePackId { get; init; }
    public IReadOnlyList<string>? RoleGoals { get; init; }
    public IReadOnlyList<string>? PreferredActions { get; init; }
    public string? PromptSystem { get; init; }
    public string? PromptReminder { get; init; }
    public IReadOnlyList<string>? Rules { get; init; }
    public IReadOnlyList<string>? Reminders { get; init; }
    public IReadOnlyList<PlannerActionOption>? ActionOptions { get; init; }
    public PlannerLastAction? LastAction { get; init; }
}

/// <summary>
/// ArgumentSchema is nullable, so an option may describe no arguments at all.
/// </summary>
public sealed record PlannerActionOption(
    string Kind,
    string Description,
    JsonElement? ArgumentSchema);

/// <summary>
/// Args may be null. Outcome and Reason are free-form strings.
/// </summary>
public sealed record PlannerLastAction(
    string Kind,
    JsonElement? Args,
    string Outcome,
    string Reason,
    int Tick);
