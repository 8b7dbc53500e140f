using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// The seat plan for one local Match, as a pure data value: the one seat the local player holds,
/// which class their character wears, and the human seats it fills.
/// </summary>
public sealed record LocalSeatPlan
{
    /// <summary>The master's own seat.</summary>
    public const int MasterSeatId = 0;

    /// <summary>The challenger's seat.</summary>
    public const int ChallengerSeatId = 1;

    /// <summary>
    /// The default values are the master plan: seat 0, no class, no human seats.
    /// </summary>
    public string Role { get; private init; } = "master";

    public int SeatId { get; private init; }

    public string ClassId { get; private init; } = string.Empty;

    public IReadOnlyList<(int SeatId, string Name)> HumanSeats { get; private init; } = [];

    public bool IsMaster => Role == "master";

    /// <summary>
    /// Role is trimmed and case-folded. Null or any other value throws.
    /// </summary>
    public static LocalSeatPlan Create(string role, string? requestedClass = null, string? displayName = null) => role?.Trim().ToLowerInvariant() switch
    {
        "master" => new LocalSeatPlan(),
        "challenger" => new LocalSeatPlan
        {
            Role = "challenger",
            SeatId = ChallengerSeatId,
            ClassId = requestedClass?.Trim() ?? string.Empty,
            HumanSeats = [(ChallengerSeatId, string.IsNullOrWhiteSpace(displayName) ? "You" : displayName)],
        },
        _ => throw new ArgumentException("role must be 'master' or 'challenger'", nameof(role)),
    };

    /// <summary>
    /// Grows the scenario's challenger roster to fill the remaining start points with automatic
    /// players, up to four seats in total.
    /// </summary>
    public ScenarioDefinition ConfigureBots(ScenarioDefinition scenario, int? botCount)
    {
        // Null leaves the scenario untouched. Zero still rewrites the slots and turns bot filling
        // off.
        if (!botCount.HasValue)
        {
            return scenario;
        }

        var humanSeats = IsMaster ? 0 : 1;
        // At most four seats in total: a master plan allows 0 to 4 bots, a challenger plan 0 to 3.
        if (botCount.Value < 0 || botCount.Value > 4 - humanSeats)
        {
            throw new ArgumentOutOfRangeException(nameof(botCount));
        }

        return scenario with
        {
            Challengers = scenario.Challengers with
            {
                Slots = humanSeats + botCount.Value,
                FillWithBots = botCount.Value > 0,
            },
        };
    }

    public LocalSeatPlan ResolveClass(IReadOnlyList<string> availableClasses)
        => IsMaster ? this with { ClassId = string.Empty } : this with { ClassId = ClassCatalog.Resolve(ClassId, availableClasses) };
}
