/*
 * Holds the outcome of one planning attempt: its status, any planner output, the provider and
 * model names, latency, token counts and an error code. Four static factories fill the record for
 * each kind of outcome, and of these only Success sets Output.
 */
namespace GameAgent.Abstractions;

public sealed record ModelPlanResult
{
    public PlannerOutput? Output { get; init; }
    public ModelPlanStatus Status { get; init; }
    /// <summary>
    /// Stays "none" unless a factory or initializer sets it, so a Disabled result always reports
    /// "none" here.
    /// </summary>
    public string Provider { get; init; } = "none";
    public string? Model { get; init; }
    public long? LatencyMs { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Sets only Status and ErrorCode, leaving Model, Output, latency and token counts null.
    /// </summary>
    public static ModelPlanResult Disabled(string? errorCode = null) =>
        new()
        {
            Status = ModelPlanStatus.Disabled,
            ErrorCode = errorCode
        };

    /// <summary>
    /// Records which provider and model were passed over, but no output, latency or tokens.
    /// </summary>
    public static ModelPlanResult Skipped(string provider, string? model, string? errorCode = null) =>
        new()
        {
            Status = ModelPlanStatus.Skipped,
            Provider = provider,
            Model = model,
            ErrorCode = errorCode
        };

    public static ModelPlanResult Success(
        string provider,
        string model,
        PlannerOutput output,
        long latencyMs,
        int? inputTokens = null,
        int? outputTokens = null) =>
        new()
        {
            Output = output,
            Status = ModelPlanStatus.Succeeded,
            Provider = provider,
            Model = model,
            LatencyMs = latencyMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens
        };

    /// <summary>
    /// The status comes from the caller and is not checked, so any value can be stored. Output
    /// stays null, but latency and token counts can still be kept for the failed attempt.
    /// </summary>
    public static ModelPlanResult Failure(
        ModelPlanStatus status,
        string provider,
        string? model,
        string errorCode,
        long? latencyMs = null,
        int? inputTokens = null,
        int? outputTokens = null) =>
        new()
        {
            Status = status,
            Provider = provider,
            Model = model,
            ErrorCode = errorCode,
            LatencyMs = latencyMs,
            InputTokens = inputTokens,
            OutputTokens = outputTokens
        };
}
