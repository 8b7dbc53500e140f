/*
 * Byte-sized attack phases, numbered 0 to 3: Steady, then Windup, Strike and Recovery.
 */
namespace GameAgent.Abstractions;

public enum AttackPhaseKind : byte
{
    Steady = 0,
    Windup = 1,
    Strike = 2,
    Recovery = 3,
}
