/*
 * Builds the single status line shown for a connection phase, naming the host and port in every
 * message.
 */
namespace Galtarex.Net;

/// <summary>
/// The one-line status text for a connection phase, naming the address being reached.
/// </summary>
public static class ConnectionPhaseText
{
    /// <summary>
    /// Any phase value without its own arm, including one outside the enum, gets the
    /// could-not-connect text.
    /// </summary>
    public static string Describe(ConnectionPhase phase, string host, int port) => phase switch
    {
        ConnectionPhase.Idle => $"Not connected to {host}:{port}.",
        ConnectionPhase.Connecting => $"Connecting to {host}:{port}…",
        ConnectionPhase.Handshaking => $"Checking the game version with {host}:{port}…",
        ConnectionPhase.AwaitingSeat => $"Waiting for a seat at {host}:{port}…",
        ConnectionPhase.Joining => $"Joining the match at {host}:{port}…",
        ConnectionPhase.AwaitingWorld => $"Waiting for the world from {host}:{port}…",
        ConnectionPhase.Live => $"Connected to {host}:{port}.",
        _ => $"Could not connect to {host}:{port}.",
    };
}
