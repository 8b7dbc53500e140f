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

    // The match runner's names for the same phases.
    Initializing = Idle,
    Wave = Fighting,
    Result = Settled,

    // The client's names for the same phases.
    Inactive = Idle,
    Lobby = Seating,
    Briefing = Prep,
    Countdown = WaveIntro,
    Ready = Breather,
    GameOver = Settled,
}

[JsonConverter(typeof(JsonStringEnumConverter<MatchOutcome>))]
public enum MatchOutcome
{
    InProgress,
    Victory,
    Defeat,
    Aborted,

    // The host's names for the same outcomes.
    ChallengerVictory = Victory,
    MasterVictory = Defeat,
    Undecided = InProgress,

    // The client's names for the same outcomes (a match without a winner is aborted).
    Won = Victory,
    ChallengersWin = Victory,
    Termination = Aborted,
    Draw = Aborted,
    Undetermined = InProgress,
}

[JsonConverter(typeof(JsonStringEnumConverter<PlacementKind>))]
public enum PlacementKind
{
    Region,
    Cursor,
    World,

    // The spawn resolver's names for the same kinds.
    Here = Cursor,
    Point = World,
    Direction = Region,
}

[JsonConverter(typeof(JsonStringEnumConverter<TriggerEventKind>))]
public enum TriggerEventKind
{
    Start,
    PrepEnded,
    WaveCleared,
    CreatorFire,
}
