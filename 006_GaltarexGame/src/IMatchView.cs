/*
 * Read-mostly view of one match: world snapshot and timeline, arena, seat and phase, wave and
 * lobby progress, master palettes, budgets, traps, possession and result. Only six members have
 * setters: rejection text, cursor, active tool, selected palette index, palette drag flag and tray
 * width.
 */
using Talnodor.TopDown.Aldeto;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Game;

public interface IMatchView
{
    WorldStateSnapshot Snapshot { get; }
    SnapshotTimeline Timeline { get; }
    float PresentationSeconds { get; }
    ArenaGeometry Arena { get; }
    ArenaLayout ArenaLayout { get; }
    int CurrentTick { get; }
    bool IsFinished { get; }
    int SeatId { get; }
    bool IsMasterSeat { get; }
    MatchOutcome Outcome { get; }
    string Failure { get; }
    string LastRejection { get; set; }
    (float X, float Z) Cursor { get; set; }
    string ScenarioName { get; }
    string ScenarioId { get; }
    string ScenarioTheme { get; }
    int WaveIndex { get; }
    int WaveCount { get; }
    string WaveStateText { get; }
    MatchPhase MatchPhase { get; }
    int PhaseRemainingTicks { get; }
    int PhaseTotalTicks { get; }
    int MatchElapsedTicks { get; }
    bool IsBossWave { get; }
    bool MasterReady { get; }
    int ReadySeats { get; }
    int ReadySeatsNeeded { get; }
    int LobbyStartRemainingTicks { get; }
    int LiveBudgetMax { get; }
    /// <summary>
    /// Spawn and trap palettes are given as lists of names with separate cost lists, and traps also
    /// get a radius list.
    /// </summary>
    IReadOnlyList<string> SpawnPalette { get; }
    IReadOnlyList<string> TrapPalette { get; }
    IReadOnlyList<int> SpawnPaletteCosts { get; }
    IReadOnlyList<int> TrapPaletteCosts { get; }
    IReadOnlyList<float> TrapPaletteRadii { get; }
    /// <summary>
    /// ActiveTool takes one of the three MasterTool values: possess, spawn or trap.
    /// </summary>
    MasterTool ActiveTool { get; set; }
    int SelectedPaletteIndex { get; set; }
    bool PaletteDragActive { get; set; }
    IReadOnlyList<ArenaObstacle> Obstacles { get; }
    float MasterTrayWidth { get; set; }
    int MasterUnits { get; }
    int LiveChallengers { get; }
    int LiveBudget { get; }
    IReadOnlyList<TrapView> Traps { get; }
    int MaxLiveTraps { get; }
    int PossessedEntityId { get; }
    int PossessionCooldownTicks { get; }
    IReadOnlyList<string> CreatorSlots { get; }
    string SeatClassId { get; }
    string Banner { get; }
    int LiveBossCreatureId { get; }
    float TrapGhostRadius { get; }
    string StatusLine { get; }
    MatchEnded Result { get; }
}
