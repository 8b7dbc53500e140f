using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Hmac;

/// <summary>Helpers for the XYZ platform server-to-server leaderboard HMAC.</summary>
public static class TalnodorServerHmac
{
    /// <summary>HTTP header carrying the hex-encoded HMAC-SHA256 signature.</summary>
    public const string SignatureHeader = "X-Aldeto-Sig";
    /// <summary>HTTP header carrying the Unix timestamp in seconds.</summary>
    public const string TimestampHeader = "X-Aldeto-Timestamp";
    /// <summary>Maximum timestamp skew accepted by the platform.</summary>
    public static readonly TimeSpan ClockWindow = TimeSpan.FromMinutes(5);

    /// <summary>Signs <c>{timestamp}\n{raw-body}</c> using the shared secret.</summary>
    public static string Sign(string secret, long unixSeconds, string rawBody)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        // A null body is signed as empty. The message is the decimal seconds, a newline, then the
        // body, so for timestamp 42 and body {} it is "42\n{}".
        var message = $"{unixSeconds}\n{rawBody ?? string.Empty}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
        // Lowercase hex: 32 hash bytes become 64 characters. Verify compares bytes, so an
        // uppercase candidate never matches.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Verify(string? candidateSignature, string secret, long unixSeconds, string rawBody)
    {
        var expected = Sign(secret, unixSeconds, rawBody);
        // Runs in time that does not depend on where the bytes differ, and returns false on any
        // length mismatch.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(candidateSignature ?? string.Empty));
    }
}
