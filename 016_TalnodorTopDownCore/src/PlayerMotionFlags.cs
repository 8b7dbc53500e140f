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
    Attack = 1 << 2,

    // The action sink's names for the same bits (008 AldetoActionSink).
    Sprint = Run,
    Block = Jump,
}
