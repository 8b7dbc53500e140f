/*
 * Picks the pregame defaults and decides replay rights. ScenarioIndex finds where the Proving
 * Ground sits in a scenario list, and LocalActionLabel chooses the local-start button text.
 * MatchReplayPolicy allows a replay only with a launched scenario and no remote session. A master
 * replay also needs a won Challenger match on one fixed scenario id.
 */
namespace Galtarex.Game;

/// <summary>Pure pregame and replay defaults used by the visible setup and command layers.</summary>
public static class BattlefieldDefaults
{
    /// <summary>The stable Proving Ground identity; the display label is localisable.</summary>
    public const string ScenarioName = "proving-ground";

    /// <summary>The executable default Challenger seat.</summary>
    public const string Role = "challenger";

    public static int ScenarioIndex(IReadOnlyList<string> scenarios)
    {
        int found = scenarios.ToList()
            .FindIndex(name => string.Equals(name, ScenarioName, StringComparison.OrdinalIgnoreCase));
        // Names match case-insensitively; no match, including an empty list, falls back to index
        // 0.
        return found >= 0 ? found : 0;
    }

    /// <summary>
    /// A changed setup, another scenario or any role other than exactly "challenger"
    /// (case-sensitive) gives "Play Locally".
    /// </summary>
    public static string LocalActionLabel(string scenarioName, string role, bool setupChanged) =>
        setupChanged || !string.Equals(scenarioName, ScenarioName, StringComparison.OrdinalIgnoreCase)
            || role != Role
                ? "Play Locally"
                : "Start Proving Ground";
}

public static class MatchReplayPolicy
{
    private const string ProvingGroundId = "f2c1a7d0-0000-4000-8000-000000000001";

    public static bool CanReplay(MatchLaunchPlan? plan, bool remoteActive) =>
        plan?.Scenario is not null && !remoteActive;

    public static bool CanReplayAsMaster(
        MatchLaunchPlan? plan,
        bool remoteActive,
        Galtarex.Contracts.MatchOutcome outcome)
    {
        // A true CanReplay guarantees plan and Scenario are non-null, which the ! operators rely
        // on.
        return CanReplay(plan, remoteActive)
            && outcome == Galtarex.Contracts.MatchOutcome.Won
            && plan!.Role == BattlefieldDefaults.Role
            && string.Equals(plan.Scenario!.Id, ProvingGroundId, StringComparison.OrdinalIgnoreCase);
    }
}
