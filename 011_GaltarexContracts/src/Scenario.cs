using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// A campaign level's settings: its timings, and the palettes of things a
/// spawn or trap action can pick from by name instead of spelling out a
/// whole spawn.
///
/// This is a DATA DESCRIPTION: what to spawn, where, when. How any of it
/// plays out stays in code.
/// </summary>
public sealed record ScenarioMaster
{
    /// <summary>Pre-wave downtime.</summary>
    public float PrepSeconds { get; init; }

    /// <summary>The wave's intro beat before its first spawn event.</summary>
    public float IntroSeconds { get; init; }

    /// <summary>Hasten's cap: no card shortens remaining wait by more than this.</summary>
    public float HastenCapSeconds { get; init; } = 5f;

    /// <summary>The possession card's cooldown.</summary>
    public float PossessionCooldownSeconds { get; init; } = 15f;

    /// <summary>Units a "palette" spawn picks from.</summary>
    public IReadOnlyList<string> SpawnPalette { get; init; } = [];

    /// <summary>Trap kinds a "palette" trap action picks from.</summary>
    public IReadOnlyList<string> TrapPalette { get; init; } = [];
}

/// <summary>
/// One wave: its number, its breather, its optional per-wave intro
/// override, its time limit, its spawn list, and its optional boss unit.
/// </summary>
public sealed record ScenarioWave
{
    public int Index { get; init; }
    public float BreatherSeconds { get; init; }
    /// <summary>
    /// Null means the wave sets no intro of its own. The non-nullable timings here read as zero
    /// when omitted.
    /// </summary>
    public float? IntroSeconds { get; init; }
    public float TimeLimitSeconds { get; init; }
    public IReadOnlyList<ScenarioSpawn> Spawns { get; init; } = [];
    /// <summary>
    /// Null means the wave has no boss.
    /// </summary>
    public string? BossUnit { get; init; }
}

/// <summary>
/// One spawn EVENT: Count instances of Unit, spread over At (a region
/// grammar, "region:center" by default).
/// </summary>
public sealed record ScenarioSpawn
{
    /// <summary>
    /// Omitted in JSON, this stays empty. No check here requires a unit name.
    /// </summary>
    public string Unit { get; init; } = string.Empty;
    /// <summary>
    /// An omitted count deserializes as 1, because System.Text.Json keeps the initializer for
    /// absent properties. Zero or negative counts are not rejected here.
    /// </summary>
    public int Count { get; init; } = 1;
    public string At { get; init; } = "region:center";
}

/// <summary>
/// One timed trigger: an ON grammar and the actions it runs.
/// </summary>
public sealed record ScenarioTrigger
{
    /// <summary>
    /// The grammar: "wave:N:start" | "wave:N:cleared" |
    /// "time:WaveN+Ss" | "phase:decay".
    /// </summary>
    public string On { get; init; } = string.Empty;

    /// <summary>
    /// Actions to run, in order. Serialized under the lowercase JSON
    /// name "do".
    /// </summary>
    [JsonPropertyName("do")]
    public IReadOnlyList<ScenarioAction> Do { get; init; } = [];
}

/// <summary>
/// One action a trigger runs. Banner (when set) is banner text. Spawn
/// (when set) is a SPAWN EVENT, same shape as a wave's spawns. Trap (when
/// set) is a trap spawn: Kind by name, or "palette" which picks from
/// Master.TrapPalette.
/// </summary>
public sealed record ScenarioAction
{
    /// <summary>
    /// Nothing here limits an action to one kind. None, two or all three may be set in one entry.
    /// </summary>
    public string? Banner { get; init; }
    public ScenarioSpawn? Spawn { get; init; }
    public ScenarioTrapAction? Trap { get; init; }
}

/// <summary>
/// A trap spawn from the "trap" grammar: Kind (a palette entry name, or
/// "palette" to pick from Master.TrapPalette) and At (where to place it,
/// "cursor" by default).
/// </summary>
public sealed record ScenarioTrapAction
{
    public string Kind { get; init; } = string.Empty;
    public string At { get; init; } = "cursor";
}

/// <summary>
/// One named trap definition: Kind, Damage, ArmSeconds, Telegraph,
/// RadiusMeters and LifetimeSeconds. Defaults: 30 damage, 1 s to arm,
/// telegraphed, 2.5 m radius, 20 s lifetime.
/// </summary>
public sealed record ScenarioTrap
{
    /// <summary>
    /// These defaults apply per property, so a definition naming only Kind gets 30 damage over a
    /// 2.5 m radius for 20 s.
    /// </summary>
    public string Kind { get; init; } = string.Empty;
    public float Damage { get; init; } = 30f;
    public float ArmSeconds { get; init; } = 1f;
    /// <summary>
    /// Omitting this leaves the trap telegraphed. Only an explicit false turns it off.
    /// </summary>
    public bool Telegraph { get; init; } = true;
    public float RadiusMeters { get; init; } = 2.5f;
    public float LifetimeSeconds { get; init; } = 20f;
}
