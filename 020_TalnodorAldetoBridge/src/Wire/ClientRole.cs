namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>
/// Mirrors Godot <c>NetworkController.ClientRole</c> (TCP handshake role byte).
/// </summary>
public enum ClientRole : byte
{
    /// <summary>
    /// Sent as the role byte in the TCP handshake; values are fixed on the wire.
    /// </summary>
    Player = 0,
    Observer = 1,
    PeerServer = 2,
}
