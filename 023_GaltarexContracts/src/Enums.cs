using System.Text.Json.Serialization;

namespace Galtarex.Contracts;

/// <summary>
/// Members serialize as their names, so renaming one changes the JSON text, while reordering
/// changes only the numeric values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MatchPhase>))]
public enum MatchPhase
{
    Idle,
    Seating,
    Prep,
    WaveIntro,
    Fighting,
    Breather,
    Settled,
}

[JsonConverter(typeof(JsonStringEnumConverter<MatchOutcome>))]
public enum MatchOutcome
{
    InProgress,
    Victory,
    Defeat,
    Aborted,
}

[JsonConverter(typeof(JsonStringEnumConverter<PlacementKind>))]
public enum PlacementKind
{
    Region,
    Cursor,
    World,
}

[JsonConverter(typeof(JsonStringEnumConverter<TriggerEventKind>))]
public enum TriggerEventKind
{
    Start,
    PrepEnded,
    WaveCleared,
    CreatorFire,
}
