/*
 * Immutable outcome of submitting an action: acceptance, rejection details, the current world
 * version, an optional wait hint and expectations. Two factories build the common cases.
 */
namespace GameAgent.Abstractions;

public sealed record ActionResult
{
    public required bool Accepted { get; init; }
    public string? Disposition { get; init; }
    public int? QueuedForTick { get; init; }
    public RejectionCode RejectionCode { get; init; }
    public string? Message { get; init; }
    public WorldVersion? CurrentWorldVersion { get; init; }
    public TimeSpan? SuggestedWait { get; init; }
    public IReadOnlyList<GameplayExpectation>? DerivedExpectations { get; init; }

    /// <summary>
    /// Sets only acceptance, world version and expectations. Disposition, QueuedForTick,
    /// RejectionCode and the rest keep their defaults.
    /// </summary>
    public static ActionResult Success(
        WorldVersion worldVersion,
        IReadOnlyList<GameplayExpectation>? expectations = null) =>
        new() { Accepted = true, CurrentWorldVersion = worldVersion, DerivedExpectations = expectations };

    /// <summary>
    /// Builds a refusal with an optional message and world version. Expectations stay null.
    /// </summary>
    public static ActionResult Reject(
        RejectionCode code,
        string? message = null,
        WorldVersion? worldVersion = null) =>
        new() { Accepted = false, RejectionCode = code, Message = message, CurrentWorldVersion = worldVersion };
}
