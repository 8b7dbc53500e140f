using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// The challengers of a scenario round: how many race, and how.
/// </summary>
public sealed record ScenarioChallengers
{
    /// <summary>the most contestants the round admits -- humans and bots together</summary>
    public int Slots { get; init; } = 1;

    /// <summary>whether the open slots are filled with generated bots</summary>
    public bool FillWithBots { get; init; } = true;

    /// <summary>the catalog creature a bot wears by default (41 is the common crow, padding.md §2)</summary>
    public int BotCreatureId { get; init; } = 41;

    /// <summary>
    /// What an autopilot bot is, per padding.md §11. Absent from a scenario JSON (a built-in scenario
    /// omits this key), so it defaults to <i>on</i>.
    /// </summary>
    public ScenarioBotPilots BotPilots { get; init; } = new();
}

/// <summary>
/// An autopilot bot's flight controls, scenario-owned (padding.md §11): the <i>what</i> the server
/// owns, the <i>how</i> the app authors (app.md a.h).
/// </summary>
public sealed record ScenarioBotPilots
{
    /// <summary>
    /// Whether a bot thinks at all. When false the challenger is driven by the wing's no-input
    /// autopilot -- straight ahead like an empty wing, which is what every scenario did before.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>what every bot thinks like, until one names otherwise</summary>
    public ScenarioBotPilotSeat Defaults { get; init; } = new();

    /// <summary>
    /// Seat <c>n</c>'s own flight controls; a seat the list leaves out -- or leaves null --
    /// falls back to <see cref="Defaults"/>.
    /// </summary>
    public IReadOnlyList<ScenarioBotPilotSeat> Seats { get; init; } = [];

    /// <summary>Seat <paramref name="ordinal"/>'s controls, falling back to <see cref="Defaults"/>.</summary>
    public ScenarioBotPilotSeat SeatFor(int ordinal) =>
        ordinal >= 0 && ordinal < Seats.Count ? Seats[ordinal] ?? Defaults : Defaults;
}

/// <summary>One seat's flight controls -- see <see cref="ScenarioBotPilots"/> (padding.md §11).</summary>
public sealed record ScenarioBotPilotSeat
{
    /// <summary>which shipped pilot class the bot steers by; empty by default</summary>
    public string ClassId { get; init; } = string.Empty;

    /// <summary>how good the bot is at its job</summary>
    public string Difficulty { get; init; } = PilotDifficultyNames.Normal;
}

/// <summary>The catalog pilot-difficulty names (children.md -- bot-padding slice 18), spelled for JSON.</summary>
public static class PilotDifficultyNames
{
    /// <summary>drowsy: sloppy, oblivious, survives on luck (hardness 0.3)</summary>
    public const string Easy = "easy";

    /// <summary>the stock autopilot (hardness 1.0)</summary>
    public const string Normal = "normal";

    /// <summary>knows the hull (hardness 1.8)</summary>
    public const string Hard = "hard";

    /// <summary>Whether <paramref name="name"/> is one the catalog knows.</summary>
    public static bool IsKnown(string name) =>
        Easy.Equals(name, StringComparison.OrdinalIgnoreCase)
        || Normal.Equals(name, StringComparison.OrdinalIgnoreCase)
        || Hard.Equals(name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// How a round's prize splits — relations' pool, scoring and trophy flow (relations.md §4.2).
/// Scenario data, like the rest, because which placings split the bank and where the trophy comes
/// from are scenario rules; the split itself is the relations' (slice 15).
/// </summary>
public sealed record ScenarioPrizePolicy
{
    /// <summary>what the finish order splits the bank by — <c>equalSurvivors</c> or <c>dwarfShare</c></summary>
    public string Split { get; init; } = "equalSurvivors";

    /// <summary>where bot seats' shares go — <c>returnToMaster</c> or <c>withheld</c></summary>
    public string BotShares { get; init; } = "returnToMaster";
}

/// <summary>
/// A parsed scenario placement expression, so the region prefix and the coordinate syntax have one
/// spelling in the code as they do in data. Wire shapes (generator.md §4):
/// <c>region:&lt;name&gt;</c>, <c>cursor</c>, <c>xz:&lt;x&gt;,&lt;z&gt;</c>.
/// </summary>
public readonly record struct PlacementRef(PlacementKind Kind, string Region, float X = 0f, float Z = 0f)
{
    /// <summary>
    /// Parse a wire placement expression; lenient about case and insignificant whitespace.
    /// Returns false with the reason for an expression no placement could be built from — the loader
    /// owns judging relevance (an unknown region blocks one generator's spawn, Gravebound.md §13.5).
    /// </summary>
    public static bool TryParse(
        string? expression,
        out PlacementRef placement,
        [NotNullWhen(false)] out string? error)
    {
        // Both out values are set up front so every return path leaves them assigned: default
        // placement on failure, null error on success.
        placement = default;
        error = null;
        // A null expression is treated as empty, and trimming makes a whitespace-only one fail
        // here as "placement is empty".
        string normalized = (expression ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            error = "placement is empty";
            return false;
        }
        if (string.Equals(normalized, "cursor", StringComparison.OrdinalIgnoreCase))
        {
            placement = new PlacementRef(PlacementKind.Cursor, string.Empty, 0f, 0f);
            return true;
        }
        if (normalized.StartsWith("region:", StringComparison.OrdinalIgnoreCase))
        {
            // The name is trimmed after the prefix, so "region:  docks " still names "docks",
            // while "region:" or "region:   " names nothing.
            string name = normalized["region:".Length..].Trim();
            if (name.Length == 0)
            {
                error = $"'{normalized}' names no region";
                return false;
            }
            // Region names are lowercased, so "region:Docks" and "region:docks" yield the same
            // Region; whatever matches against it must compare in lowercase.
            placement = new PlacementRef(PlacementKind.Region, name.ToLowerInvariant(), 0f, 0f);
            return true;
        }
        if (normalized.StartsWith("xz:", StringComparison.OrdinalIgnoreCase))
        {
            // Invariant-culture numbers use '.' for decimals, so a comma can only separate the
            // pair: "xz: 12.5 , -3" gives X 12.5 and Z -3, while "xz:1,5,2" splits into three
            // parts and fails.
            string[] pair = normalized["xz:".Length..].Split(',');
            if (pair.Length != 2
                || !float.TryParse(pair[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                // A missing half, an extra comma or a non-numeric part all end up here;
                // NumberStyles.Float admits signs and exponents but no thousands separators.
                error = $"'{normalized}' is not 'xz:<x>,<z>' with two invariant-culture numbers";
                return false;
            }
            placement = new PlacementRef(PlacementKind.World, string.Empty, x, z);
            return true;
        }
        // The error echoes the trimmed text, not the raw input.
        error = $"'{normalized}' is not a placement (expected 'region:<name>', 'cursor' or 'xz:<x>,<z>')";
        return false;
    }
}

/// <summary>
/// A parsed scenario trigger-event expression, so the encounter trigger vocabulary (waves.md §3a) has
/// one spelling in code as it does in data. Wire shapes (generator.md §4):
/// <c>start</c>, <c>waveCleared:&lt;index&gt;</c>, <c>prepEnded</c>, <c>creatorFire:&lt;slot&gt;</c>.
/// </summary>
public readonly record struct TriggerEventRef(TriggerEventKind Kind, string Argument)
{
    /// <summary>The <c>start</c> trigger event.</summary>
    public static TriggerEventRef Start { get; } = new(TriggerEventKind.Start, string.Empty);

    /// <summary>The <c>prepEnded</c> trigger event.</summary>
    public static TriggerEventRef PrepEnded { get; } = new(TriggerEventKind.PrepEnded, string.Empty);

    /// <summary>A <c>waveCleared:&lt;index&gt;</c> trigger event.</summary>
    public static TriggerEventRef WaveCleared(int waveIndex) =>
        new(TriggerEventKind.WaveCleared, waveIndex.ToString(CultureInfo.InvariantCulture));

    /// <summary>A <c>creatorFire:&lt;slot&gt;</c> trigger event; the slot uppercases for matching.</summary>
    public static TriggerEventRef CreatorFire(string slot) =>
        new(TriggerEventKind.CreatorFire, (slot ?? string.Empty).Trim().ToUpperInvariant());

    /// <summary>
    /// Parse a wire trigger-event expression; lenient about case and insignificant whitespace.
    /// Returns false with the reason for an expression no trigger event could be built from.
    /// </summary>
    public static bool TryParse(
        string? expression,
        out TriggerEventRef trigger,
        [NotNullWhen(false)] out string? error)
    {
        trigger = default;
        error = null;
        // There is no separate empty check; an empty or null expression falls through to the final
        // error.
        string normalized = (expression ?? string.Empty).Trim();
        if (string.Equals(normalized, "start", StringComparison.OrdinalIgnoreCase))
        {
            trigger = Start;
            return true;
        }
        if (string.Equals(normalized, "prepEnded", StringComparison.OrdinalIgnoreCase))
        {
            trigger = PrepEnded;
            return true;
        }
        if (normalized.StartsWith("waveCleared:", StringComparison.OrdinalIgnoreCase))
        {
            string indexText = normalized["waveCleared:".Length..].Trim();
            // A leading sign parses, so "-1" is rejected by the range test and "+3" is accepted; a
            // value beyond int range fails TryParse and gets the same message.
            if (!int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0)
            {
                error = $"'{normalized}' needs a non-negative wave index";
                return false;
            }
            // The index is formatted again in invariant culture, so "waveCleared: 007" gets
            // Argument "7" and matches WaveCleared(7).
            trigger = WaveCleared(index);
            return true;
        }
        if (normalized.StartsWith("creatorFire:", StringComparison.OrdinalIgnoreCase))
        {
            string slot = normalized["creatorFire:".Length..].Trim();
            // This check runs before CreatorFire, which would otherwise accept an empty slot.
            if (slot.Length == 0)
            {
                error = $"'{normalized}' names no trigger slot";
                return false;
            }
            // CreatorFire trims and uppercases, so "creatorFire: a1 " gets Argument "A1".
            trigger = CreatorFire(slot);
            return true;
        }
        error = $"'{normalized}' is not a trigger event (expected 'start', 'prepEnded', "
            + "'waveCleared:<index>' or 'creatorFire:<slot>')";
        return false;
    }
}
