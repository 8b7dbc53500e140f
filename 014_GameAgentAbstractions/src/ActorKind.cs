/*
 * Byte-sized actor kinds, numbered explicitly from 0 to 4.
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
