/*
 * Categorizes pilot skills by role; Unused is the zero default.
 */
namespace Talnodor.TopDown.Aldeto.Pilots;

public enum PilotSkillRole
{
    Unused,
    Damage,
    Taunt,
    SelfBuff,
    WeaponSwap,
    PlungeEmpower,
}
