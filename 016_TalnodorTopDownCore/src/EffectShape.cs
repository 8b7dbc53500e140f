namespace Talnodor.TopDown.Core;

/// <summary>
/// Shapes available to an effect.
/// </summary>
public enum EffectShape
{
    Point,
    Line,
    Box,
    Circle
}
