/*
 * Lists rig pose kinds; Other is the zero value, so an unset pose reads as Other.
 */
namespace Talnodor.TopDown.ElvoLin;

public enum RigPoseKind
{
    Other,
    Idle,
    Walk,
    Run,
    Hit,
    BowHold
}
