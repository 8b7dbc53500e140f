/*
 * Hashes a client key identifier and a validated request GUID into a stable, prefixed SHA-256
 * identifier.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talnodor.Platform.Sdk.Documentation;

/// <summary>Derives a non-secret replay identity covering the authenticated owner and native request.</summary>
public static class DocumentationSubmissionIdentity
{
    public static string EngineId(string clientKeyId, string requestId)
    {
        // Only 32 hex digits without hyphens are accepted, and Guid.Empty is refused.
        if (!Guid.TryParseExact(requestId, "N", out var id) || id == Guid.Empty) throw new ArgumentException("Invalid request identity.");
        // Reformatting the parsed GUID lowercases it, so upper- and lowercase request IDs hash
        // alike.
        var input = Encoding.UTF8.GetBytes("native-submission-v1|" + clientKeyId + "|" + id.ToString("N"));
        // The result is "request-" followed by 64 lowercase hex characters.
        return "request-" + Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
    }
}
