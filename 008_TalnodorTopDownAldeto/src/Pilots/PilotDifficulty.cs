namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// How a bot pilot plays (prototype §8.10): a couple plays perfectly and a couple plays badly.
/// There is no training curve and no per-build knowledge in here — only how often the bot
/// thinks, how long it takes to react to a new face, when it gives ground, how willingly it
/// follows a call for focus fire, and how far it will let a party member drift from the group.
/// </summary>
public sealed record PilotDifficulty(
    int DecisionCadenceTicks,
    int ReactionDelayTicks,
    float RetreatHealthPercent,
    float FocusFireDiscipline,
    float SkillAggressiveness,
    float CohesionRadiusMeters,
    bool Retreats = true)
{
    /// <summary>
    /// Matching ignores case. Null or any unknown name gives Normal.
    /// </summary>
    public static PilotDifficulty FromName(string? name) => name?.ToLowerInvariant() switch
    {
        "easy" => Easy,
        "hard" => Hard,
        _ => Normal,
    };

    /// <summary>
    /// Presets are compared by record value with Retreats forced on, so turning off retreat keeps a
    /// preset's name. Any other tuning reads as "normal".
    /// </summary>
    public string Name => this with { Retreats = true } == Easy ? "easy" : this with { Retreats = true } == Hard ? "hard" : "normal";

    public static readonly PilotDifficulty Easy = new(5, 30, 0.45f, 0.2f, 0.3f, 14f, true);

    public static readonly PilotDifficulty Normal = new(5, 15, 0.3f, 0.6f, 0.7f, 10f, true);

    public static readonly PilotDifficulty Hard = new(3, 5, 0.2f, 1f, 1f, 8f, true);
}
