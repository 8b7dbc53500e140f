using System;

namespace Galtarex.Net;

/// The button flags carried in a ChallengerInput body.
[Flags]
public enum ChallengerInputFlags : byte
{
    /// <summary>
    /// Each flag is a single bit so they combine. Run plus Attack is 5, and only the low three bits
    /// are named.
    /// </summary>
    None = 0,
    Run = 1,
    Jump = 2,
    Attack = 4,

    // The host's and the client's names for the same bits.
    Stop = Run,
    Dash = Jump,
    Reset = Jump,
    TaggedActionWindow = Attack,
}
