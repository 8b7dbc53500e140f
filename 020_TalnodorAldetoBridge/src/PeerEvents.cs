using Talnodor.Aldeto.Bridge.Wire;

namespace Talnodor.Aldeto.Bridge;

/// <summary>A snapshot frame and the tick it was sent at.</summary>
public sealed class SnapshotReceivedEventArgs(byte[] payload, int tick) : EventArgs
{
    public byte[] Payload { get; } = payload;
    public int Tick { get; } = tick;
}

/// <summary>An incoming RTS command frame.</summary>
public sealed class PeerCommandReceivedEventArgs(GameCommandEnvelopeV2 command) : EventArgs
{
    public GameCommandEnvelopeV2 Command { get; } = command;
}

/// <summary>The connection ended; <see cref="Error"/> is null for a clean end of stream.</summary>
public sealed class PeerDisconnectedEventArgs(Exception? error) : EventArgs
{
    public Exception? Error { get; } = error;
}

/// <summary>The server acknowledged the peer handshake.</summary>
public sealed class PeerHandshakeAckReceivedEventArgs(PeerHandshakeAck ack) : EventArgs
{
    public PeerHandshakeAck Ack { get; } = ack;
}
