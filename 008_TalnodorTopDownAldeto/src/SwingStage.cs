namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Phases of a swing; an unset stage reads as Windup.
/// </summary>
public enum SwingStage
{
    Windup,
    Strike,
    Recovery,
}
