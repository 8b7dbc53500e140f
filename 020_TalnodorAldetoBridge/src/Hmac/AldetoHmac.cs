/*
 * Signs and checks admin-channel requests. The body becomes a lowercase hex SHA-256, which is
 * joined with the timestamp, the upper-cased method and the path into the canonical string, and
 * that string is keyed with HMAC-SHA256. Verify recomputes the same signature, so both sides must
 * pass identical inputs.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Aldeto.Bridge.Hmac;

/// <summary>
/// Canonical Aldeto admin-channel HMAC scheme.
/// Canonical string: <c>{timestampUnix}\n{METHOD}\n{pathAndQuery}\n{sha256(body)}</c>.
/// Headers: <c>X-Aldeto-Timestamp</c>, <c>X-Aldeto-Signature</c>, <c>X-Aldeto-Kid</c>.
/// </summary>
public static class AldetoHmac
{
    public const string TimestampHeader = "X-Aldeto-Timestamp";
    public const string SignatureHeader = "X-Aldeto-Signature";
    public const string KidHeader = "X-Aldeto-Kid";
    public static readonly TimeSpan ClockWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A null body hashes as the empty string, so null and empty bodies sign identically.
    /// </summary>
    public static string ComputeBodyHash(string body)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body ?? string.Empty))).ToLowerInvariant();

    public static string SignPayload(string secret, long unixSeconds, string method, string pathAndQuery, string bodyHash)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // The method is upper-cased and a blank path becomes "/", so "get" with "" signs the same
        // as "GET" with "/".
        var canonical = $"{unixSeconds}\n{method.ToUpperInvariant()}\n{(string.IsNullOrWhiteSpace(pathAndQuery) ? "/" : pathAndQuery)}\n{bodyHash}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    public static bool Verify(string candidateSignature, string secret, long unixSeconds, string method, string pathAndQuery, string bodyHash)
    {
        var expected = SignPayload(secret, unixSeconds, method, pathAndQuery, bodyHash);
        // A null candidate is compared as empty, and a length mismatch returns false rather than
        // throwing.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(candidateSignature ?? string.Empty));
    }
}
