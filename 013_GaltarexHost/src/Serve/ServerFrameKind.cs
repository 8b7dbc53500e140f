namespace Galtarex.Host.Serve;

/// <summary>The outbound frame families <see cref="ServerPulse"/> counts separately.</summary>
public enum ServerFrameKind
{
    Snapshot,
    Hud,
    Other,
}
