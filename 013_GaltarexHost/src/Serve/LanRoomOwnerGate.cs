namespace Galtarex.Host.Serve;

using System.Security.Cryptography;
using System.Text;

/// <summary>
///     The first private-LAN broker may own exactly one control connection. There is
///     intentionally no header or body fallback: only a correct hello claims it.
/// </summary>
public sealed class LanRoomOwnerGate
{
    private LanRoomBootstrap _bootstrap;
    private string? _grant;

    public LanRoomOwnerGate(LanRoomBootstrap bootstrap)
    {
        _bootstrap = bootstrap;
        _grant = _bootstrap.Grant;
    }

    public bool IsClaimed { get; private set; }

    public bool Accept(string? grant, string role)
    {
        // Null or wrongly sized grants are rejected before the compare, so GetBytes never sees
        // null. The role must match the bootstrap exactly.
        if (_grant is null || role != _bootstrap.Role || grant?.Length != 64)
            return false;

        // Comparison time does not depend on where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(_grant), Encoding.ASCII.GetBytes(grant)))
            return false;

        _grant = null; // One successful claim consumes the owner slot.
        // Every later Accept returns false, even with the same grant.
        IsClaimed = true;
        return true;
    }
}
