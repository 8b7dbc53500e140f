/*
 * Names the phases of an attack as byte values; Steady is zero and so is the default value.
 */
namespace GameAgent.Abstractions;

public enum AttackPhaseKind : byte
{
    Steady = 0,
    Windup = 1,
    Strike = 2,
    Recovery = 3,
}
