namespace Talnodor.Aldeto.Bridge;

/// <summary>
/// Thrown by <see cref="AldetoPeerConnection.ConnectAsync"/> when admission fails:
/// the server rejects our handshake (auth / version / content / capacity / maintenance),
/// closes the connection before acking, or never acks at all
/// (timeout). <see cref="Reason"/> is the actionable classification; <see cref="Ack"/> carries
/// the server's ack whenever we got that far.
/// </summary>
public sealed class AldetoPeerHandshakeException : Exception
{
    public AldetoPeerHandshakeException(PeerHandshakeRejectReason reason, string message, PeerHandshakeAck? ack = null)
        : base(message)
    {
        Reason = reason;
        Ack = ack;
    }

    public PeerHandshakeRejectReason Reason { get; }

    /// <summary>The server's rejection ack, when the rejection happened explicitly (null for timeouts / closes).</summary>
    public PeerHandshakeAck? Ack { get; }

    /// <summary>A short actionable hint per reason.</summary>
    public string FixHint => Reason switch
    {
        PeerHandshakeRejectReason.AuthFailed =>
            "Check the peer kid/secret pair against the server's ALDETO_PEER_SECRETS map (and that peer admission is enabled on the server).",
        PeerHandshakeRejectReason.UpdateRequired or PeerHandshakeRejectReason.ProtocolMismatch =>
            "Update the bridge SDK (or the aldeto server) so both sides share a supported version.",
        PeerHandshakeRejectReason.ContentMismatch =>
            "Republish the content pack so its hash matches what the server expects.",
        PeerHandshakeRejectReason.ServerBusy =>
            "The server is at capacity; retry shortly.",
        PeerHandshakeRejectReason.Maintenance =>
            "The server is in maintenance; retry after the window.",
        PeerHandshakeRejectReason.Timeout =>
            "No answer from the server — verify host/port, that the server is running, and that it is a bridge-aware build.",
        PeerHandshakeRejectReason.ConnectionClosed =>
            "The server dropped the connection — it likely predates peer admission (update the server) or rejected the frame outright.",
        _ =>
            "Inspect the server logs (PEER channel) for the specific rejection cause.",
    };

    /// <summary>
    /// A blank reason maps to Generic and an unrecognized one to Unknown; matching ignores case.
    /// Numeric strings also parse through Enum.TryParse.
    /// </summary>
    public static PeerHandshakeRejectReason ParseReason(string? rejectReason) =>
        string.IsNullOrWhiteSpace(rejectReason)
            ? PeerHandshakeRejectReason.Generic
            : Enum.TryParse<PeerHandshakeRejectReason>(rejectReason, ignoreCase: true, out var r)
                ? r
                : PeerHandshakeRejectReason.Unknown;
}
