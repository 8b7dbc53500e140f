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
    /// <summary>Nothing dialled yet.</summary>
    Idle = 6,
    /// <summary>The hello was accepted and the join sent; no seat has been given yet.</summary>
    AwaitingSeat = 7,

    // The client's names for the same phases.
    Connected = Live,
    DirectoryVerified = Live,
    Online = Live,
    ServerRefused = Failed,
}
