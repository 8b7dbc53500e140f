namespace Talnodor.Aldeto.Bridge;

/// <summary>Wire constants shared by both C# adapters.</summary>
public static class BridgeProtocol
{
    /// <summary>Current handshake / envelope protocol version.</summary>
    public const int Version = 1;
}
