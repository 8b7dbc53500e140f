/*
 * A mutable value type that records whether a 2D position has been seen, and its pending metres.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

public struct ObservedTravelState
{
    public bool Seen;
    public Vector2 Position;
    public float PendingMetres;
}
