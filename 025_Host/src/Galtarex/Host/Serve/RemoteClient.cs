using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The host-side state for one connected peer: its role, display name, class,
/// identity, phase and seat, plus the inputs it sent in the current tick and
/// the inputs dropped from it.
/// </summary>
public sealed class RemoteClient
{
    public RemoteClient(PeerConnection connection)
    {
        // A client is never created without a connection.
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    public PeerConnection Connection { get; }
    public string Role { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as a guest until identity is established.
    /// </summary>
    public NormalizedIdentity Identity { get; set; } = new("guest", null);
    /// <summary>
    /// Role match is exact and case-sensitive.
    /// </summary>
    public bool IsMaster => Role == "master";
    public ClientPhase Phase { get; set; }
    public global::Talnodor.Platform.Sdk.Galtarex.GaltarexVerifiedSeat VerifiedSeat { get; set; }
    public int SeatId { get; set; }
    /// <summary>
    /// Counted per tick; reset outside this class.
    /// </summary>
    public int InputsThisTick { get; set; }
    public int DroppedInputs { get; set; }
    public long ConnectedAtTick { get; set; }
    public long LastSeenTick { get; set; }
}
