/*
 * A mutable value type holding a frame index, accumulated seconds and a refresh-when-visible flag.
 */
namespace Talnodor.TopDown.Core;

public struct PoseCadenceState
{
    public int FrameIndex;
    public float AccumulatedSeconds;
    public bool RefreshWhenVisible;
}
