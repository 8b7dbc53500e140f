namespace Galtarex.Game;

/// <summary>
/// Whether local waves follow the authored timing or wait for ready.
/// </summary>
public enum LocalPacingMode
{
    Authored,
    ReadyBetweenWaves,

    /// <summary>The settings screen's name for the authored timing.</summary>
    TimedBeforeWaves = Authored,
}
