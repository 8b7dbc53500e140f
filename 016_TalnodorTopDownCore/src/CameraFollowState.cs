/*
 * Plain mutable state for a 2D camera: four vectors and a flag.
 */
using System.Numerics;

namespace Talnodor.TopDown.Core;

public struct CameraFollowState
{
    public Vector2 Position, Velocity, Lead, Target;
    public bool Seen;
}
