using Talnodor.Platform.Sdk.Galtarex;
using Galtarex.Net;

namespace Galtarex.Host.Serve;

/// <summary>
/// The host-side state of one connected client: its network identity and where it is in the
/// handshake. Duck-typed peer fields live in <see cref="PeerConnection"/> (shared with the
/// supervisor's <see cref="RoomAnnouncer"/>); everything here is specific to being admitted into
/// match rooms.
/// </summary>
public sealed class RemoteClient
{
    public RemoteClient(PeerConnection connection)
    {
        // A client always has a connection; null throws here rather than on first use.
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>The shared peer-socket machinery: socket, read/write workers, outbox, close hook.</summary>
    public PeerConnection Connection { get; }

    /// <summary>The client's self-declared wire role (player/spectator/arbiter/sparring); empty before hello.</summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>The client's normalized account identity — the only identity the game uses.</summary>
    public NormalizedIdentity Identity { get; set; } = new("guest");

    /// <summary>Display form of the identity (the sanitized claimed name), for logs and summaries.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The archetype the client chose for its seat (e.g. "Bladelock"); empty before hello.</summary>
    public string ClassId { get; set; } = string.Empty;

    /// <summary>Where the client is in the wire-version-2 handshake.</summary>
    public ClientPhase Phase { get; set; } = ClientPhase.AwaitingHello;

    /// <summary>The mutually verified game-platform seat for a public match.</summary>
    public GaltarexVerifiedSeat? VerifiedSeat { get; set; }

    /// <summary>Ownership fields extracted from the ECIES transfer protected with the seat.</summary>
    public GaltarexBridgeBindingV2? Transfer { get; set; }

    /// <summary>
    /// True only when Role is exactly "master" (case-sensitive). False before hello, while Role is
    /// still empty.
    /// </summary>
    public bool IsMaster => Role == "master";
    /// <summary>
    /// Set independently of Role; nothing in this class derives it.
    /// </summary>
    public bool IsLanOwner { get; set; }

    /// <summary>The host's seat for this client once the roster is fixed.</summary>
    public int SeatId { get; set; }

    /// <summary>Inputs seen this tick for this client (simulation thread only).</summary>
    public int InputsThisTick { get; set; }

    /// <summary>Inputs dropped for this client in the current log window.</summary>
    public int DroppedInputs { get; set; }

    /// <summary>Tick the client's SimCore verification settled (gameplay session start).</summary>
    public long ConnectedAtTick { get; set; }

    /// <summary>Last tick a frame was received from this client; the dead-link watchdog bounds its age.</summary>
    public long LastSeenTick { get; set; }

    public bool InitialKeyframeSubmitted { get; set; }
}
