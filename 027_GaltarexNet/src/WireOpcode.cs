namespace Galtarex.Net;

/// <summary>
/// The wire opcodes: one byte each, starting at 224.
/// </summary>
public enum WireOpcode : byte
{
    // Session.
    JoinRequest = 224,
    /// <summary>
    /// Values run contiguously from 224. TryReadEnvelope refuses any byte below JoinRequest, so a
    /// new opcode cannot go below 224.
    /// </summary>
    JoinAccepted = 225,
    JoinRejected = 226,
    SnapshotKeyframe = 227,
    Snapshot = 228,
    HudState = 229,

    // Master game verbs.
    /// The one body-bearing seat verb: slot index byte + world position.
    FireTrigger = 230,
    /// Single int32 body: the possess target.
    Possess = 231,
    ReleasePossession = 232,
    /// Held-unit movement: 8-byte analog direction.
    Steer = 233,
    AttackNow = 234,

    // Challenger verbs (the mover's ONE minion).
    ChallengerInput = 235,

    // Match end + notifications.
    VerbRejected = 236,
    MatchEnded = 237,
    ServerNotice = 238,

    // Liveness/latency.
    Ping = 239,
    Pong = 240,

    // Skills.
    /// 1 byte slot (0..3) + cursorX + cursorZ floats.
    CastSkill = 241,

    /// The directory verb: a listing request or a create request for a new room.
    RoomDirectoryRequest = 242,
    /// The answer to a RoomDirectoryRequest: the available games.
    RoomDirectoryReply = 243,
    /// The Master's match-control verb.
    StartMatch = 244,
    /// Sets the seat's readiness: one byte, 0 or 1.
    SetReady = 245,
    /// One byte palette index plus a world position.
    SpawnUnit = 246,
    /// <summary>
    /// The byte backing caps values at 255, leaving 248 to 255 for further opcodes.
    /// </summary>
    PlaceTrap = 247,

    // The host's names for the same opcodes.
    JoinCompatReport = JoinRejected,
    InitialSnapshotResponse = SnapshotKeyframe,
    ServerWorldSnapshot = Snapshot,
    Release = ReleasePossession,
    Attack = AttackNow,
    SpawnPlacement = SpawnUnit,
    TrapPlacement = PlaceTrap,
    Request = RoomDirectoryRequest,
    Reply = RoomDirectoryReply,
}
