namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Phases of a swing; an unset stage reads as Windup.
/// </summary>
public enum SwingStage
{
    Windup,
    Strike,
    Recovery,
    // The gathered hold between windup and strike that 015's body motion shapes.
    Chamber,
    // The names 006 and 015 read the stages under.
    Wind = Windup,
    Active = Strike,
    Impact = Strike,
}
