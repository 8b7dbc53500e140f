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
    Local,

    // The recipes' name for the same attachment (008 SkillEffectRecipes).
    Follow = Local,
}

/// <summary>
/// Blend modes for drawing effect sprites.
/// </summary>
public enum EffectBlend
{
    Alpha,
    Additive,

    // The recipes' name for plain alpha drawing of full-alpha colours (008 GeneralEffectRecipes).
    Opaque = Alpha,
}
