/*
 * Signs requests with HMAC-SHA256 over a newline-joined preimage and gives lowercase hex. Verify
 * rejects stale timestamps and malformed signatures, then recomputes the signature and compares it
 * in fixed time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Galtarex;

public static class GaltarexRequestSigning
{
    public static string Hash(ReadOnlySpan<byte> body)
        => Convert.ToHexStringLower(SHA256.HashData(body));

    public static string Sign(
        ReadOnlySpan<byte> key,
        long timestamp,
        string method,
        string pathAndQuery,
        ReadOnlySpan<byte> body)
    {
        if (key.Length < 32)
        {
            throw new ArgumentException("A signing key must contain at least 32 bytes.", nameof(key));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(pathAndQuery);
        // Newlines are the preimage separator, so one in the method or path could shift fields and
        // let two different requests share a preimage.
        if (!pathAndQuery.StartsWith('/') || pathAndQuery.Contains('\n') || pathAndQuery.Contains('\r')
            || method.Contains('\n') || method.Contains('\r'))
        {
            throw new ArgumentException("Invalid request target.");
        }

        // For timestamp 42, method "post" and path "/a?b=1", the preimage is "42\nPOST\n/a?b=1\n"
        // followed by the body's hex hash.
        var preimage = string.Join(
            '\n',
            timestamp.ToString(CultureInfo.InvariantCulture),
            method.ToUpperInvariant(),
            pathAndQuery,
            Hash(body));
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(preimage)));
    }

    public static bool Verify(
        ReadOnlySpan<byte> key,
        long timestamp,
        string method,
        string pathAndQuery,
        ReadOnlySpan<byte> body,
        string signature,
        DateTimeOffset now)
    {
        var instant = now.ToUnixTimeSeconds();
        // 64 hex characters hold 32 bytes. With instant 1000, timestamps from 700 through 1300
        // pass.
        if (key.Length < 32 || signature is not { Length: 64 }
            || timestamp < instant - 300 || timestamp > instant + 300)
        {
            return false;
        }

        try
        {
            // FromHexString ignores case, so uppercase signatures also match. A non-hex signature
            // throws FormatException, and a target that Sign rejects throws ArgumentException;
            // both return false.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(signature),
                Convert.FromHexString(Sign(key, timestamp, method, pathAndQuery, body)));
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
