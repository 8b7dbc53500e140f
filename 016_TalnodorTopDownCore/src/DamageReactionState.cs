/*
 * Plain mutable struct: two flags, two floats and a double Start.
 */
namespace Talnodor.TopDown.Core;

public struct DamageReactionState
{
    public bool Seen, Active;
    public float Health, Strength;
    public double Start;
}
