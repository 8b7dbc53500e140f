namespace Talnodor.TopDown.Aldeto;

/// <summary>What a cast will look like: its family, declared skill, theme and area.</summary>
/// <param name="Family">The family of visual the skill's companion effects belong to.</param>
/// <param name="SkillId">The skill's stable numeric identifier.</param>
/// <param name="Theme">The colour the effects are keyed to.</param>
/// <param name="RadiusMetres">The area the skill acts on, in metres, or zero for a strike at a point.</param>
/// <param name="RangeMetres">How far away the skill acts on its target, before enlarging.</param>
/// <param name="Rank">How many times the hero has learned the skill; one is the default.</param>
/// <param name="Enlarge">The size factor a stronger grasp puts on the skill's radius and range.</param>
public readonly record struct SkillEffectCast(
    SkillVisualFamily Family,
    int SkillId,
    (byte R, byte G, byte B) Theme,
    float RadiusMetres,
    float RangeMetres,
    int Rank = 1,
    float Enlarge = 1f);

/// <summary>How one cast is dressed once its art is chosen: whether its source keeps a figure for the
/// run-up or the held move, and whether the cast is worth the work of a motion trail.</summary>
/// <param name="Flourish">Whether the source draws a motion-trail figure for the leading flourish.</param>
/// <param name="Charge">Whether the source draws a motion-trail figure for the key-down bloom.</param>
/// <param name="LeadSeconds">How long the leading flourish plays, in source seconds.</param>
/// <param name="HoldSeconds">How long the held move sustains, in source seconds; zero for a skill that
/// never holds.</param>
/// <param name="Trail">Whether the skill is rich enough to draw a quick strike's fading trail.</param>
/// <param name="PoweredBasic">Whether the cast is a powered-up basic attack.</param>
public readonly record struct SkillEffectPlan(
    bool Flourish,
    bool Charge,
    float LeadSeconds,
    float HoldSeconds,
    bool Trail,
    bool PoweredBasic = false)
{
    /// <summary>A skill with no held move plays once and ends.</summary>
    public bool Sustain => HoldSeconds > 0f;
}
