namespace Galtarex.Host.Serve;

/// <summary>Where a connected client is in the wire-version-2 handshake.</summary>
public enum ClientPhase
{
    /// <summary>Connected; its hello has not arrived yet.</summary>
    AwaitingHello,

    /// <summary>Hello accepted; waiting for the join request.</summary>
    AwaitingJoin,

    /// <summary>Seated in the match.</summary>
    Joined,

    /// <summary>Turned away; the connection is closing.</summary>
    Refused,
}
