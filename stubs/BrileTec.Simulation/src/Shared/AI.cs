// A stand-in for the BrileTec simulation engine's shared AI states, written from the callers in this repository.
namespace BrileTec.Shared.AI;

/// <summary>What an agent is doing this tick, as the snapshot reports it.</summary>
public enum AIState
{
    Idle,
    Wander,
    Patrol,
    TargetAcquired,
    Chase,
    Chasing,
    Combat,
    Flee,
    Fleeing,
    Returning,
    FormationFollow,
    Shuffle,
}
