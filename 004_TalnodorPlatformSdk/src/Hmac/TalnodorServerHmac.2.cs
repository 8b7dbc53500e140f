using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Hmac;

/// <summary>Signs S2S leaderboard and game-feedback requests exactly as the platform HMAC middleware expects.</summary>
public static class TalnodorServerHmac
{
    public const string SignatureHeader = "X-Aldeto-Sig";
    public const string TimestampHeader = "X-Aldeto-Timestamp";

    /// <summary>Maximum accepted request age on either side of server UTC. Zero drift is not realistic across clients.</summary>
    public static readonly TimeSpan ClockWindow = TimeSpan.FromMinutes(5);

    public static string Sign(string secret, long unixSeconds, string rawBody)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // Canonical form is timestamp, newline, body; a null body signs as empty, e.g. 1700000000
        // with "{}" signs "1700000000\n{}".
        var canonical = $"{unixSeconds}\n{rawBody ?? string.Empty}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        // Lowercase hex, 64 characters for a SHA-256 hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Verify(string? candidateSignature, string secret, long unixSeconds, string rawBody)
    {
        // Verify recomputes rather than parsing, so the candidate must be lowercase hex to match.
        var expected = Sign(secret, unixSeconds, rawBody);
        // Fixed-time comparison keeps the comparison time independent of how many leading
        // characters match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(candidateSignature ?? string.Empty));
    }
}
