namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>
/// Enum<see cref="byte" /> backing <c>LockstepMessageType_v2.md</c> F.6 framing.
/// </summary>
public enum LockstepMessageType : byte
{
    /// <summary>v1 plaintext handshake.</summary>
    Handshake = 0x00,

    /// <summary>Player input command (v1 path).</summary>
    InputCommand = 0x01,

    /// <summary>Authoritative snapshot (v1 layout).</summary>
    Snapshot = 0x02,

    /// <summary>Remote player joined lobby.</summary>
    PlayerJoined = 0x03,

    /// <summary>Remote player left lobby.</summary>
    PlayerLeft = 0x04,

    /// <summary>Player spawned into simulation.</summary>
    PlayerSpawned = 0x05,

    /// <summary>Player despawned from simulation.</summary>
    PlayerDespawned = 0x06,

    /// <summary>Host reset notification.</summary>
    ServerReset = 0x07,

    /// <summary>Keepalive.</summary>
    Heartbeat = 0x0A,

    /// <summary>Time drift correction.</summary>
    TimeSync = 0x0B,

    /// <summary>Simulation event relay.</summary>
    SimulationEvent = 0x0C,

    /// <summary>Chat relay.</summary>
    Chat = 0x0D,

    /// <summary>Wire v2 command envelope.</summary>
    GameCommand = 0x0E,

    /// <summary>Server announcement.</summary>
    ServerMessage = 0x0F,

    /// <summary>UI cache sync (§2.28.3).</summary>
    UIDataSync = 0x10,

    /// <summary>UI cache pull request (§2.28.3).</summary>
    UIDataRequest = 0x11,

    /// <summary>Wire-version-2 handshake (§2.28.1).</summary>
    HandshakeV2 = 0x12,

    /// <summary>Typed v2 command (§2.1).</summary>
    GameCommandV2 = 0x13,

    /// <summary>Snapshot with message hash (§2.27 R5).</summary>
    SnapshotV2 = 0x14,

    /// <summary>Galtarex N-peer MATCH_RESULT relay (§2.411).</summary>
    GaltarexMatch = 0x15,

    /// <summary>Galtarex broadcast control plane (§2.583 GI-8).</summary>
    GaltarexControl = 0x16,
}
