namespace Talnodor.Aldeto.Bridge.Wire;

/// <summary>Size limits of the bridge wire.</summary>
public static class AldetoBridgeProtocol
{
    /// <summary>
    /// The largest RTS command payload: what a lockstep frame holds after the command header.
    /// </summary>
    public const int MaximumRtsPayloadBytes = LockstepEnvelope.MaxPayloadBytes - GameCommandEnvelopeV2.HeaderSize;
}
