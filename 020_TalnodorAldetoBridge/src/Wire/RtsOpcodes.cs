/*
 * Classifies command opcodes into an RTS band, 0x50 through 0x60 inclusive, and a game-private
 * band from 0xE0 to the byte's top value.
 */
namespace Talnodor.Aldeto.Bridge.Wire;

public static class RtsOpcodes
{
    public const byte RtsRangeStart = 0x50;
    public const byte RtsRangeEnd = 0x60;
    public const byte GamePrivateRangeStart = 0xE0;
    public const byte GamePrivateRangeEnd = 0xFF;

    public static bool IsRtsFamily(GameCommandTypeV2 opcode) =>
        (byte)opcode is >= RtsRangeStart and <= RtsRangeEnd;

    public static bool IsGamePrivate(GameCommandTypeV2 opcode) =>
        (byte)opcode >= GamePrivateRangeStart;
}
