/*
 * A mutable value type holding a facing angle in degrees, a flag for whether it is set, a moving
 * flag and a settle time.
 */
namespace Talnodor.TopDown.Core;

public struct FacingState
{
    public float Degrees;
    public bool HasValue;
    public bool Moving;
    public float SettleSeconds;
}
