namespace Talnodor.TopDown.Core;

/// <summary>Retained damage-presentation state that survives content-backed creature swaps.</summary>
public struct DamageReactionState{public bool Seen;public float Health;public double Start;public bool Active;}

/// <summary>Retained displacement state used to reject simulation discontinuities from travel intervals.</summary>
public struct ObservedTravelState{public bool Seen;public System.Numerics.Vector2 Position;public float PendingMetres;}

/// <summary>Retained facing state. Angle 0 faces right and angles increase counter-clockwise.</summary>
public struct FacingState{public float Degrees;public bool HasValue;}

/// <summary>
/// Frame stepping state; RefreshWhenVisible asks for a pose update once the actor is shown again.
/// </summary>
public struct PoseCadenceState{public int FrameIndex;public float AccumulatedSeconds;public bool RefreshWhenVisible;}

/// <summary>Owner-independent intents shared by live input, replay, and local prediction.</summary>
[Flags]public enum PlayerMotionFlags:byte{None=0,Run=1<<0,Jump=1<<1,Attack=1<<2}
