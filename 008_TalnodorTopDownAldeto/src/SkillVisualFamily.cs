namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// None is the zero default, so an unset family reads as None. Members are matched to
/// SkillPresentationFamily by name (SkillVisualProfiles); a name with no match maps to None.
/// </summary>
public enum SkillVisualFamily
{
    None,
    Blast,
    FireDome,
    FireColumn,
    Beam,
    ArcBeam,
    Projectile,
    Burst,
    Aura,
    Cleave,
    Guard,
    Seismic,
    Lightning,
    Poison,
    Blink,
    Dive,
    Meteors,
    Summon,
    Web,
    Cone,
    Sweep,
    Breath,
    SingleArcMelee,
    DualArcMelee,
}
