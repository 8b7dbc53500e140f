namespace Galtarex.Game;

/// <summary>
/// Whether local waves follow the authored timing or wait for ready.
/// </summary>
public enum LocalPacingMode
{
    Authored,
    ReadyBetweenWaves
}
