namespace Talnodor.TopDown.Core;

/// <summary>
/// Each value is a distinct bit, so Run | Attack is 5; a byte fits eight flags.
/// </summary>
[Flags]
public enum PlayerMotionFlags : byte
{
    None = 0,
    Run = 1 << 0,
    Jump = 1 << 1,
    Attack = 1 << 2
}
