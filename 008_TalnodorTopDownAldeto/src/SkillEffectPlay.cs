namespace Talnodor.TopDown.Aldeto;

using Talnodor.TopDown.Core;

/// <summary>
/// An *initiation* playback: the effect plus where it appears.
/// </summary>
public readonly record struct SkillEffectPlay(
    EffectDefinition Effect,
    SkillEffectAnchor At,
    bool Facing,
    float AheadMetres = 0f);
