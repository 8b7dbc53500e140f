namespace Galtarex.Contracts;

/// <summary>
/// The engine's economy floors for a Challenge scenario. A scenario's budgets default to these
/// and <see cref="ScenarioValidator"/> refuses any that exceed them.
/// </summary>
public static class ChallengeEconomy
{
    /// <summary>
    /// The most live points the Master may hold per round (the catch-up ceiling per restocking
    /// resource). A stock unit costs about 15 and a default trap 10.
    /// </summary>
    public const int ChallengeLivePointsCap = 100;
}
