namespace Galtarex.Game;

/// <summary>What the command line asks the client to open; the default is the home screen.</summary>
public enum GameMode
{
    Battlefield,
    LocalMatch,
    Join,
    RigLab,
    EffectLab,
    Help,
    Version,
}
