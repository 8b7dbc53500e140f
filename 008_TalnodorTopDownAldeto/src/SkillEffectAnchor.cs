/*
 * Names where a skill effect anchors: caster, target, or source.
 */
namespace Talnodor.TopDown.Aldeto;

public enum SkillEffectAnchor
{
    Caster,
    Target,
    Source,
}
