namespace Talnodor.TopDown.Core;

public enum ActorKind
{
    Player,
    Creature,
    Projectile
}

/// <summary>
/// One actor's drawn state, placed on the X and Z axes.
/// </summary>
public readonly record struct ActorPresentation(ActorKey Key, float X, float Z, float Health, float MaxHealth, bool Alive);
