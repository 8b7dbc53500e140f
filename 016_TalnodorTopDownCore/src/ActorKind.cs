/*
 * Classifies actors as players, creatures or projectiles.
 */
namespace Talnodor.TopDown.Core;
public enum ActorKind { Player, Creature, Projectile }
