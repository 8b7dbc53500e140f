namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// None is the zero default, so an unset family reads as None.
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
}
