namespace Talnodor.TopDown.Core;

/// <summary>
/// Shapes available to an effect.
/// </summary>
public enum EffectShape
{
    Point,
    Line,
    Box,
    Circle,

    // The recipes' names for the same shapes (008 effect recipes).
    Rectangle = Box,
    Disc = Circle,
}
