namespace Galtarex.Net;

/// Why a session ended.
public enum PeerCloseReason
{
    /// <summary>
    /// None is the zero value, so an unset reason reads as None.
    /// </summary>
    None = 0,
    Local,
    Remote,
    Backpressure,
    Protocol,

    // The host's names for the same reasons.
    RemoteClosed = Remote,
    SlowPeer = Backpressure,
    FramingStall = Backpressure,
    ProtocolError = Protocol,
}
