/*
 * Derives deterministic GUIDs from labelled text paths, so the same environment, room, index or
 * closure inputs always give the same identifier. Each kind has its own path suffix, which keeps
 * the kinds apart.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Galtarex;

public static class GaltarexOperationIdentity
{
    public static Guid Reservation(string environment, Guid operationId)
        => Derive($"galtarex/v1/{environment}/{operationId:D}/reservation");

    public static Guid Decision(string environment, Guid roomId, int matchIndex = 0)
        => Derive($"galtarex/v1/{environment}/{roomId:D}/{matchIndex}/decision");

    public static Guid Credit(Guid closureId, string userId)
        => Derive($"galtarex/closure/{closureId:D}/{userId}");

    public static Guid TimeoutRefund(string environment, Guid roomId, int matchIndex = 0)
        => Derive($"galtarex/v1/{environment}/{roomId:D}/{matchIndex}/timeout-refund");

    /// <summary>
    /// The first 16 bytes of the SHA-256 of the UTF-8 text go straight into a Guid, and no version
    /// bits are set.
    /// </summary>
    private static Guid Derive(string value)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));
}
