/*
 * Lists the rig body parts, Torso through Hand, plus None for no part.
 */
namespace Talnodor.TopDown.ElvoLin;

public enum RigPartEffect
{
    None,
    Torso,
    Head,
    Arm,
    Hand
}
