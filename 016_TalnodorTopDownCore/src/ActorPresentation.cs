namespace Talnodor.TopDown.Core;

public enum ActorKind
{
    Player,
    Creature,
    Projectile,

    // The names other parts use for the same kinds (008 SnapshotActors, 015 layers).
    Character = Player,
    Agent = Creature,
    WorldAgent = Creature,
}

/// <summary>
/// One actor's drawn state, placed on the X and Z axes.
/// </summary>
public readonly record struct ActorPresentation(ActorKey Key, float X, float Z, float Health, float MaxHealth, bool Alive);
