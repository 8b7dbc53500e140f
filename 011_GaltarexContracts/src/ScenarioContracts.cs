using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// One authored Challenge scenario in the 1.1 on-disk format (<c>scenario.json</c>).
/// </summary>
/// <remarks>
/// <para>
/// The file is authoritative for SHAPE (the wave cadence, the trigger list and the unit
/// inventory), but not for MAGNITUDE: every grant, bonus and payout derives from spend
/// captured by the authoritative ledger, never from a number printed here.
/// </para>
/// <para>
/// What the file must never do is relax the invariants. <see cref="ScenarioValidator"/> is
/// the gate, and it keeps the engine's own floors in force (every wave drawing from at
/// least one kind, <c>Combat.ClassCaps</c>, the 700-point constitution).
/// </para>
/// </remarks>
public sealed record ScenarioDefinition
{
    /// <summary>
    /// The only <see cref="FormatVersion"/> accepted. Anything else is refused rather than
    /// half-loaded (deterministic rules "Migration + replay rules").
    /// </summary>
    public const int SupportedFormatVersion = 1;

    /// <summary>
    /// An omitted formatVersion keeps this initializer, so a file without the field reads as the
    /// supported version.
    /// </summary>
    public int FormatVersion { get; init; } = SupportedFormatVersion;

    /// <summary>Stable machine id, e.g. "siege-up-1". Part of the content hash.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Per-scenario revision; combined with <see cref="Id"/> gives an arena seed.</summary>
    public int Revision { get; init; } = 1;

    public string Name { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    /// <summary>One of the <see cref="ScenarioDifficultyNames"/> bands.</summary>
    public string Difficulty { get; init; } = ScenarioDifficultyNames.Standard;

    /// <summary>Challenge-tree order in the biome map.</summary>
    public int Order { get; init; } = 1000;

    /// <summary>
    /// The new() defaults on these nested objects mean an omitted section still yields an instance
    /// instead of null.
    /// </summary>
    public ScenarioAuthor Author { get; init; } = new();

    public ScenarioArena Arena { get; init; } = new();

    public ScenarioBudgets Budgets { get; init; } = new();

    public ScenarioMaster Master { get; init; } = new();

    /// <summary>The 18-creature starter inventory this scenario may draw from.</summary>
    public IReadOnlyList<ScenarioUnit> Units { get; init; } = [];

    /// <summary>Point-multiplayer waves. Index 0 is the Introduction wave. No boss.</summary>
    public IReadOnlyList<ScenarioWave> Waves { get; init; } = [];

    /// <summary>Authored, human-readable wave deployment choices.</summary>
    public IReadOnlyList<ScenarioTrigger> Triggers { get; init; } = [];

    /// <summary>
    /// Scenario appendix slot 1: which trap kinds this scenario loads and how many may be
    /// alive. Empty loads the engine's documented defaults. Slot meanings are fixed in code
    /// (<see cref="TrapKinds"/>) so the manifest can never request an arbitrary effect.
    /// </summary>
    public IReadOnlyList<ScenarioTrap> Traps { get; init; } = [];

    /// <summary>How the simulated Challenger team is caught up at commit. May be omitted.</summary>
    public ScenarioChallengers Challengers { get; init; } = new();

    /// <summary>How a cleared run is paid out. May be omitted (defaults are conservative).</summary>
    public ScenarioPrizePolicy PrizePolicy { get; init; } = new();

    /// <summary>Resolves a starter-unit key, or <c>null</c> when it does not exist.</summary>
    public ScenarioUnit? FindUnit(string key)
    {
        // The indexed loop scans in authored order, which is what makes the first duplicate win.
        for (var index = 0; index < Units.Count; index++)
        {
            // Unit keys match ordinally, so "Marauder" and "marauder" are different units. With
            // duplicate keys, the first entry wins.
            if (string.Equals(Units[index].Key, key, StringComparison.Ordinal))
                return Units[index];
        }

        return null;
    }

    /// <summary>Resolves a trap override by kind, or <c>null</c> when it is not declared.</summary>
    public ScenarioTrap? FindTrap(string kind)
    {
        for (var index = 0; index < Traps.Count; index++)
        {
            // Trap kinds match case-insensitively, unlike unit keys. If two entries share a kind
            // in any casing, only the first is ever returned.
            if (string.Equals(Traps[index].Kind, kind, StringComparison.OrdinalIgnoreCase))
                return Traps[index];
        }

        return null;
    }

    /// <summary>
    /// The point budget for a wave, clamped to the last authored value for longer runs.
    /// </summary>
    public int WavePointsFor(int waveIndex)
    {
        // Math.Clamp throws when the maximum is below the minimum, so an empty list must return 0
        // here before Count - 1 becomes -1.
        if (Budgets.WavePoints.Count == 0)
            return 0;

        // Out-of-range indices reuse the nearest authored value: with WavePoints [10, 20, 30],
        // wave 5 gets 30 and a negative index gets 10.
        var index = Math.Clamp(waveIndex, 0, Budgets.WavePoints.Count - 1);
        return Budgets.WavePoints[index];
    }
}

/// <summary>
/// The small, documented difficulty vocabulary shared by the client indicator and the tool.
/// </summary>
public static class ScenarioDifficultyNames
{
    /// <summary>
    /// These lowercase spellings are canonical, but IsKnown also accepts any casing of them.
    /// </summary>
    public const string Introductory = "introductory";
    public const string Standard = "standard";
    public const string Advanced = "advanced";

    /// <summary>
    /// Casing is ignored, so "Standard" is accepted. A null name matches none of the three and
    /// returns false.
    /// </summary>
    public static bool IsKnown(string name) =>
        string.Equals(name, Introductory, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, Standard, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, Advanced, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Who built the scenario, for the in-game attribution line.</summary>
public sealed record ScenarioAuthor
{
    /// <summary>
    /// The authoring user's TalnodorUserId. Optional on purpose: an authored scenario is not
    /// wallet-bound, and filling this from a wallet provider is what would make it so.
    /// </summary>
    public string? TalnodorUserId { get; init; }

    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>
/// The fixed battlefield: "Blueprint 4: Fortress". The editor never deforms it.
/// </summary>
public sealed record ScenarioArena
{
    /// <summary>Blueprint id; Pocket World only for the standard Challenge scenarios.</summary>
    public string Kind { get; init; } = "blueprint";

    /// <summary>Tile 4 of the Lannovan 11-blueprint pool.</summary>
    public int ArenaIndex { get; init; } = 4;

    /// <summary>Human theme, e.g. "Fortress".</summary>
    public string Theme { get; init; } = "Fortress";

    /// <summary>
    /// Combined with <see cref="ScenarioDefinition.Id"/> and Revision to give every scenario
    /// run a stable arena seed (deterministic rules "Daily deterministic seed").
    /// </summary>
    public ulong RngSeed { get; init; } = 42;
}

/// <summary>
/// Wave and live-point pacing. The caps stay under the engine floors by construction;
/// <see cref="ScenarioValidator"/> re-checks that rather than trusting it.
/// </summary>
public sealed record ScenarioBudgets
{
    /// <summary>
    /// Point budget per point-multiplayer wave, index aligned with <see cref="ScenarioDefinition.Waves"/>.
    /// </summary>
    public IReadOnlyList<int> WavePoints { get; init; } = [];

    /// <summary>Catch-up ceiling per restocking resource (Lannovan 12.5).</summary>
    public int LivePoints { get; init; } = ChallengeEconomy.ChallengeLivePointsCap;

    /// <summary>
    /// How many traps may be alive at once. Only consulted when
    /// <see cref="ScenarioDefinition.Traps"/> overrides the default — a scenario that
    /// declares no traps loads the engine's documented defaults and its own ceiling.
    /// </summary>
    public int MaxLiveTraps { get; init; } = TrapModel.MaxLiveTraps;
}

/// <summary>One starter creature, resolved from the 18-creature inventory by key.</summary>
public sealed record ScenarioUnit
{
    /// <summary>Stable short key the waves refer to, e.g. "marauder".</summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>Canonical species id (Lannovan 18 starter roster).</summary>
    public int CreatureId { get; init; }

    /// <summary>Engine definition id, e.g. "creature_stormpike". Must resolve.</summary>
    public string CreatureSpecId { get; init; } = string.Empty;

    /// <summary>
    /// Deployment cost in points. Must equal the engine's derived cost — the validator
    /// refuses a mismatch so a stale authored number can never be the thing that is charged.
    /// </summary>
    public int Cost { get; init; }
}
