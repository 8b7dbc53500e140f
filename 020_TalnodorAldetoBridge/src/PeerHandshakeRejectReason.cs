namespace Talnodor.Aldeto.Bridge;

/// <summary>Reason a peer handshake was rejected or the connection ended.</summary>
public enum PeerHandshakeRejectReason
{
    /// <summary>
    /// Values 100 and up do not fit the handshake result range 0 to 11 and cover how a connection
    /// ended.
    /// </summary>
    None = 0,
    UpdateRequired = 1,
    AuthFailed = 2,
    SessionExpired = 3,
    ProtocolMismatch = 4,
    ServerBusy = 5,
    Maintenance = 6,
    Banned = 7,
    BadRequest = 8,
    Generic = 9,
    ContentMismatch = 10,
    StaffOnly = 11,
    Timeout = 100,
    ConnectionClosed = 101,
    Unknown = 102,
}
