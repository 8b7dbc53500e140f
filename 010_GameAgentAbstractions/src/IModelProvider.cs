namespace GameAgent.Abstractions;

/// <summary>LLM providers (OpenAI-compatible HTTP, etc.).</summary>
public interface IModelProvider
{
    /// <summary>
    /// The outcome is reported through ModelPlanResult status rather than by throwing, apart from
    /// cancellation.
    /// </summary>
    Task<ModelPlanResult> PlanAsync(PlannerContext context, CancellationToken cancellationToken);
}

/// <summary>Outcome of a tactical LLM planning attempt (budget, transport, or parse).</summary>
public enum ModelPlanStatus : byte
{
    /// <summary>
    /// Disabled and Skipped mean no request was sent. Values 3–8 are distinct failure causes so
    /// callers can react differently.
    /// </summary>
    Disabled = 0,
    Skipped = 1,
    Succeeded = 2,
    RateLimited = 3,
    TimedOut = 4,
    Refused = 5,
    HttpError = 6,
    InvalidOutput = 7,
    Error = 8,
}
