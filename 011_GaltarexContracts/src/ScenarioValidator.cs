namespace Galtarex.Contracts;

/// <summary>
/// The gate every loaded scenario passes: the rules <see cref="ScenarioDefinition"/> and its parts
/// state. It keeps the engine's floors in force whatever the file says.
/// </summary>
internal static class ScenarioValidator
{
    /// <summary>Every problem with <paramref name="scenario"/>, empty when it may be played.</summary>
    public static IReadOnlyList<string> Validate(ScenarioDefinition scenario)
    {
        var errors = new List<string>();

        // Anything but the supported version is refused rather than half-loaded.
        if (scenario.FormatVersion != ScenarioDefinition.SupportedFormatVersion)
            errors.Add($"formatVersion {scenario.FormatVersion} is not supported (expected {ScenarioDefinition.SupportedFormatVersion})");
        if (string.IsNullOrWhiteSpace(scenario.Id))
            errors.Add("id is required");
        if (!ScenarioDifficultyNames.IsKnown(scenario.Difficulty))
            errors.Add($"difficulty '{scenario.Difficulty}' is not one of introductory, standard, advanced");

        // The caps stay under the engine floors.
        if (scenario.Budgets.LivePoints is < 0 or > ChallengeEconomy.ChallengeLivePointsCap)
            errors.Add($"budgets.livePoints {scenario.Budgets.LivePoints} is outside 0..{ChallengeEconomy.ChallengeLivePointsCap}");
        if (scenario.Budgets.MaxLiveTraps is < 0 or > TrapModel.MaxLiveTraps)
            errors.Add($"budgets.maxLiveTraps {scenario.Budgets.MaxLiveTraps} is outside 0..{TrapModel.MaxLiveTraps}");

        if (scenario.Waves.Count == 0)
            errors.Add("waves: at least one wave is required");
        for (var w = 0; w < scenario.Waves.Count; w++)
        {
            var wave = scenario.Waves[w];
            // Every wave draws from at least one kind.
            if (wave.Spawns.Count == 0)
                errors.Add($"waves[{w}] spawns nothing");
            for (var s = 0; s < wave.Spawns.Count; s++)
                CheckSpawn(scenario, wave.Spawns[s], $"waves[{w}].spawns[{s}]", errors);
        }

        for (var t = 0; t < scenario.Triggers.Count; t++)
        {
            var trigger = scenario.Triggers[t];
            if (!TriggerEventRef.TryParse(trigger.On, out _, out var onError))
                errors.Add($"triggers[{t}].on: {onError}");
            for (var a = 0; a < trigger.Do.Count; a++)
            {
                var action = trigger.Do[a];
                if (action.Spawn is { } spawn)
                    CheckSpawn(scenario, spawn, $"triggers[{t}].do[{a}].spawn", errors);
                if (action.Trap is { } trap && !PlacementRef.TryParse(trap.At, out _, out var atError))
                    errors.Add($"triggers[{t}].do[{a}].trap.at: {atError}");
            }
        }

        if (scenario.Challengers.Slots < 1)
            errors.Add($"challengers.slots {scenario.Challengers.Slots} must be at least 1");
        var pilots = scenario.Challengers.BotPilots;
        if (!PilotDifficultyNames.IsKnown(pilots.Defaults.Difficulty))
            errors.Add($"challengers.botPilots.defaults.difficulty '{pilots.Defaults.Difficulty}' is not easy, normal or hard");
        for (var p = 0; p < pilots.Seats.Count; p++)
        {
            // A null seat falls back to the defaults.
            if (pilots.Seats[p] is { } seat && !PilotDifficultyNames.IsKnown(seat.Difficulty))
                errors.Add($"challengers.botPilots.seats[{p}].difficulty '{seat.Difficulty}' is not easy, normal or hard");
        }

        return errors;
    }

    /// <summary>A spawn names a unit of the inventory, at a placement that parses.</summary>
    private static void CheckSpawn(ScenarioDefinition scenario, ScenarioSpawn spawn, string where, List<string> errors)
    {
        if (scenario.FindUnit(spawn.Unit) is null)
            errors.Add($"{where}.unit '{spawn.Unit}' is not a key in units");
        if (!PlacementRef.TryParse(spawn.At, out _, out var atError))
            errors.Add($"{where}.at: {atError}");
    }
}
