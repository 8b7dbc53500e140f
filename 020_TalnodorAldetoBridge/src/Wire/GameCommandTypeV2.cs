namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>
/// Wire <see cref="byte"/> discriminants + RTS opcodes from
/// <c>Scripts/Systems/GameCommandTypeV2.cs</c> (R4 Q4.A alias) plus the
/// v2 RTS extensions.
/// </summary>
public enum GameCommandTypeV2 : byte
{
    /// <summary>
    /// Values are wire bytes; renumbering breaks compatibility with peers.
    /// </summary>
    Unknown = 0x00,
    Move = 0x01,
    MeleeAttack = 0x02,
    PlaceTower = 0x03,
    StartWave = 0x04,
    ResetServer = 0x05,
    Teleport = 0x06,
    ResetArenaWave = 0x07,
    Respawn = 0x08,
    ChatMessage = 0x15,
    SetDiplomacy = 0x1D,
    SelectTarget = 0x1E,
    PartyInvite = 0x35,
    PartyAccept = 0x36,
    PartyDecline = 0x37,
    PartyLeave = 0x38,
    PartyKick = 0x39,

    // --- RTS extensions v2 (§2.16.6) ---
    RtsProvisionArena = 0x50,
    RtsInstanceLifecycle = 0x51,
    RtsSpawnUnit = 0x52,
    RtsDespawnUnit = 0x53,
    RtsMoveUnit = 0x54,
    RtsCommandUnit = 0x55,
    RtsSetBuilding = 0x56,
    RtsApplyDamage = 0x57,
    RtsSyncState = 0x58,
    RtsRequest = 0x59,
    RtsRequestResponse = 0x5A,
    RtsEnable = 0x5B,
    RtsInvite = 0x5C,
    RtsAccept = 0x5D,
    RtsDecline = 0x5E,
    RtsLeave = 0x5F,
    RtsGameMessage = 0x60,

    // --- game-private band (0xE0-0xFF, see RtsOpcodes) ---
    Game_0xFF = 0xFF,
}
