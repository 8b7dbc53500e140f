namespace Galtarex.Contracts;

/// <summary>
/// A scenario file that does not parse, or that breaks a rule of <see cref="ScenarioValidator"/>.
/// Every problem found is listed, not just the first.
/// </summary>
public sealed class ScenarioFormatException : Exception
{
    public ScenarioFormatException(string origin, IReadOnlyList<string> errors)
        : base($"Scenario '{origin}' is invalid: {string.Join("; ", errors)}")
    {
        Origin = origin;
        Errors = errors;
    }

    /// <summary>Where the scenario came from: the file path.</summary>
    public string Origin { get; }

    /// <summary>One line per problem, in the order found.</summary>
    public IReadOnlyList<string> Errors { get; }
}
