/*
 * Enumerates actor categories with explicit byte values, so each number stays fixed even if
 * members are reordered.
 */
namespace GameAgent.Abstractions;

public enum ActorKind : byte
{
    Player = 0,
    NativeAgent = 1,
    Companion = 2,
    Observer = 3,
    Npc = 4,
}
