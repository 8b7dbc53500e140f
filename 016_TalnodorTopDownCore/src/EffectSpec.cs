namespace Talnodor.TopDown.Core;

/// <summary>
/// Ways a running effect may end.
/// </summary>
public enum EffectStop
{
    Immediate,
    FadeOut,
    LetFinish
}

public enum EffectAttachment
{
    World,
    Local
}

/// <summary>
/// Blend modes for drawing effect sprites.
/// </summary>
public enum EffectBlend
{
    Alpha,
    Additive
}
