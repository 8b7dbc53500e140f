namespace Galtarex.Net;

/// Where a connection stands, from the first connect to a live session.
public enum ConnectionPhase
{
    /// <summary>
    /// Connecting is 0, so a default phase is Connecting. Failed sits after Live.
    /// </summary>
    Connecting = 0,
    Handshaking = 1,
    Joining = 2,
    AwaitingWorld = 3,
    Live = 4,
    Failed = 5,
}
