namespace Talnodor.TopDown.Aldeto.Pilots;

/// <summary>
/// How an intent aims its skill; Self is the default value.
/// </summary>
public enum PilotTargetMode
{
    Self,
    /// <summary>Move toward a position, no cast.</summary>
    Point,
    /// <summary>Face and cast toward a bearing, no approach.</summary>
    Direction,
}
